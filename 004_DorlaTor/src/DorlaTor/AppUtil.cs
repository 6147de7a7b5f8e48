using BrowserLauncher;

namespace DorlaTor
{
    /// <summary>
    /// The older top bar's (Views/TopBarControl) helpers.
    /// </summary>
    public static class AppUtil
    {
        /// <summary>
        /// Opens the URL in the default browser, as BrowserLink.OpenUrl does for the current pages.
        /// </summary>
        public static void OpenBrowserWindow(string url)
        {
            BrowserLink.OpenUrl(url);
        }
    }
}
