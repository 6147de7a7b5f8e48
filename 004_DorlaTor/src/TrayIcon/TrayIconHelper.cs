/*
 * Queues work on the UI dispatcher that sets the main window's icon from the bundled tray icon
 * path.
 */
namespace TrayIcon
{
    using NLog;
    using DorlaTor;
    using System;
    using System.Windows;
    using System.Windows.Resources;

    public static class TrayIconHelper
    {
        static public readonly string IconPath = "/Skin/images/icons/app_tray.ico";
        static readonly Logger Log = LogManager.GetCurrentClassLogger();

        static public void ScheduleDefaultIcon()
        {
            // BeginInvoke returns at once, so the icon is set later on the dispatcher thread and
            // any error is only logged there, unseen by the caller.
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    var icon_uri = global::App.Imaging.PackImageConverter.BuildPackUri(IconPath);
                    WpfApplication.Current.MainWindow.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(icon_uri);
                }
                catch (Exception ex) { Log.Error(ex, "Unexpected exception when trying to set default app icon"); }
            });
        }
    }
}
