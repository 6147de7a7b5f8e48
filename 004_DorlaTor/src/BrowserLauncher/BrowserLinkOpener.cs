/*
 * Opens a URL with the shell's default handler on a thread-pool thread, so the caller never waits
 * for the process launch. If starting it throws, a warning is logged and the WPF application's
 * dispatcher copies the URL to the clipboard and shows a message asking the user to paste it
 * manually. A failure during that fallback is only logged. Null or empty URLs are ignored.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using NLog;

namespace BrowserLauncher
{
    public static class BrowserLinkOpener
    {
        static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public static void OpenUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            ThreadPool.QueueUserWorkItem(
                st =>
                {
                    try
                    {
                        // UseShellExecute lets the shell hand the URL to its associated
                        // application instead of treating it as an executable path.
                        var ps = new ProcessStartInfo(url)
                        {
                            UseShellExecute = true
                        };
                        Process.Start(ps);
                    }
                    catch (Exception ex)
                    {
                        logger.Warn(ex, "Failed to open url in the default browser. " + url);
                        // The clipboard and message box must be used from the UI thread, so the
                        // fallback is queued there instead of running on the pool thread.
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                Clipboard.SetText(url);
                                MessageBox.Show(
                                    "We've copied the link to your clipboard. Please paste it into your browser manually to open the page."
                                    , "Looks like the link isn't opening in your browser. ", MessageBoxButton.OK);
                            }
                            catch (Exception e)
                            {
                                logger.Error(e, "Failed to notify user about the issue with the default browser or url");
                            }
                        }));
                    }
                }
            );
        }
    }
}
