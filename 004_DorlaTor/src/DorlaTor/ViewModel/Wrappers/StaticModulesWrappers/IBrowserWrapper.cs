/*
 * Abstraction for opening a URL, implemented by BrowserWrapper through BrowserLink.
 */
namespace DorlaTor.ViewModel.Wrappers.StaticModulesWrappers
{
    public interface IBrowserWrapper
    {
        void OpenUrl(string url);
    }
}
