/*
 * Opens a URL with the system's default handler without blocking the caller. If that launch
 * throws, it logs the failure, copies the URL to the clipboard and shows a message box through the
 * WPF application's dispatcher.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;

using NLog;

namespace BrowserLauncher
{
    public static class BrowserLink
    {
        private static readonly Logger logger;

        public static void OpenUrl(
            string url)
        {
            // Null or empty URLs are dropped silently: nothing is queued or logged.
            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            // The launch is queued on the thread pool so OpenUrl returns at once, and exceptions
            // from Process.Start never reach the caller.
            ThreadPool.QueueUserWorkItem(st =>
                {
                    try
                    {
                        Process.Start(
                            new ProcessStartInfo(url)
                            {
                                UseShellExecute = true
                            });
                    }
                    catch (Exception ex)
                    {
                        logger.Warn(
                            ex,
                            "Failed to open url in the default browser. " + url);
                        // BeginInvoke runs the clipboard and message box work on the application's
                        // dispatcher thread rather than on the pool thread, and does not wait for
                        // it to finish.
                        Application.Current.Dispatcher.BeginInvoke(
                            new Action(() => copyLinkToClipboard(url)));
                    }
                });
        }

        static BrowserLink()
        {
            logger = LogManager.GetCurrentClassLogger();
        }

        private static void copyLinkToClipboard(string url)
        {
            try
            {
                Clipboard.SetText(url);
                MessageBox.Show(
                    "We've copied the link to your clipboard. " +
                    "Please paste it into your browser manually to open the page.",
                    "Looks like the link isn't opening in your browser. ",
                    MessageBoxButton.OK);
            }
            catch (Exception ex)
            {
                logger.Error(
                    ex,
                    "Failed to notify user about the issue with the default browser or url");
            }
        }
    }
}
