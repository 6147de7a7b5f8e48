/*
 * Implements IBrowserWrapper by passing each URL unchanged to the static BrowserLink.OpenUrl.
 */
using BrowserLauncher;

namespace DorlaTor.ViewModel.Wrappers.StaticModulesWrappers
{
    class BrowserWrapper : IBrowserWrapper
    {
        public void OpenUrl(string url)
        {
            BrowserLink.OpenUrl(url);
        }
    }
}
