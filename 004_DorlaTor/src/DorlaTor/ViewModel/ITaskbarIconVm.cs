/*
 * Contract for a view model that exposes settable taskbar icon text.
 */
namespace DorlaTor.ViewModel
{
    public interface ITaskbarIconVm
    {
        string Text { get; set; }
    }
}
