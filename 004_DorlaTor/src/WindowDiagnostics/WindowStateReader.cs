/*
 * Builds a one-line diagnostic text naming the main window's type and each open window's type, in
 * Application.Windows order. DescribeWindows declines to read windows off the UI thread or without
 * an Application, and turns any exception into a short text instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace WindowDiagnostics
{
    internal static class WindowStateReader
    {
        internal static string DescribeWindowState()
        {
            return DescribeWindows(Application.Current);
        }

        internal static string DescribeWindows(Application application)
        {
            try
            {
                if (application == null)
                {
                    return "window state unavailable, no Application";
                }
                else if (!application.Dispatcher.CheckAccess())
                {
                    return "window state unavailable off the UI thread";
                }

                return FormatWindowState(
                    GetWindowTypeName(application.MainWindow),
                    application.Windows.Cast<Window>().Select(GetWindowTypeName));
            }
            catch (Exception ex)
            {
                return "window state unavailable (" + ex.GetType().Name + ")";
            }
        }

        internal static string FormatWindowState(string mainWindowName, IEnumerable<string> windowNames)
        {
            // A null or empty sequence joins to an empty string, which is printed as null.
            // Example: windows MainWindow and SettingsWindow give "MainWindow is MainWindow. Live
            // windows in creation order: MainWindow, SettingsWindow".
            string joined = string.Join(", ", windowNames ?? Enumerable.Empty<string>());

            return $"MainWindow is {mainWindowName ?? "null"}. " +
                   $"Live windows in creation order: {(string.IsNullOrEmpty(joined) ? "null" : joined)}";
        }

        private static string GetWindowTypeName(Window window)
        {
            // Null windows become the text null rather than throwing.
            return window?.GetType().Name ?? "null";
        }
    }
}
