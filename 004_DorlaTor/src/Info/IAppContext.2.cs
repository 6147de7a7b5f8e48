/*
 * Exposes the taskbar icon view model and the running app version.
 */
using DorlaTor.ViewModel;


namespace Info
{
    public interface IAppContext
    {
        ITaskbarIconVm TaskbarIconVm { get; }
        System.Version CurrentAppVersion { get; }
    }
}
