/*
 * Opens a URL with the shell's default handler on a thread-pool thread, so the caller never waits
 * for the process to start. If the start fails, the failure is logged. Then, on the WPF UI thread,
 * the URL is copied to the clipboard and a message box asks the user to paste it into a browser by
 * hand. Errors in that fallback are only logged.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using NLog;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;

namespace BrowserLinks
{
    public static class BrowserLauncher
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static void OpenLink(string link)
        {
            string url = link;
            // A null or empty link is ignored without any message, and no work item is queued.
            if (string.IsNullOrEmpty(url))
            {
                return;
            }
            ThreadPool.QueueUserWorkItem(st =>
            {
                try
                {
                    // UseShellExecute = true lets the shell resolve the URL to the registered
                    // browser instead of treating it as an executable file name.
                    Process.Start(new ProcessStartInfo(url) {UseShellExecute = true});
                }
                catch (Exception e)
                {
                    Logger.Warn(e, $"Failed to open url in the default browser. {url}");
                    // Clipboard and MessageBox need the UI thread, so the fallback is posted to
                    // the dispatcher; BeginInvoke does not block the pool thread.
                    Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        try
                        {
                            Clipboard.SetText(url);
                            MessageBox.Show(
                                "We've copied the link to your clipboard. Please paste it into your browser manually to open the page.",
                                "Looks like the link isn't opening in your browser. ");
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex, "Failed to notify user about the issue with the default browser or url");
                        }
                    });
                }
            });
        }
    }
}
