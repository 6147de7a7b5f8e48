/*
 * Shows a notification popup near the top-right of the primary display's work area. It is bound to
 * the main page view model, or to the login view model when no main page exists. Once loaded, it
 * positions itself and starts a 10-second delay, after which the shell is asked to close the
 * notification by its index.
 */
using NLog;
using DorlaTor.ViewModel;
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Documents;
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using DorlaTor.Helpers;
using Point = System.Windows.Point;
using System.Threading.Tasks;
using Forms = System.Windows.Forms;
using System.CodeDom.Compiler;
using App.Shell;
using WindowDiagnostics;
using LogManager = NLog.LogManager;

namespace DorlaTor.Views
{
    public partial class NotificationWindow : Window
    {
        #region "Members"
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        #endregion

        #region "Properties"
        public TopNotification Notification { get; set; }

        /// <summary>
        /// True only when the notification carries a non-empty command title.
        /// </summary>
        public bool ShowButton => !string.IsNullOrEmpty(Notification.CommandTitle);
        #endregion

        #region "Constructor"
        /// <summary>
        /// This field is static, so each constructor call overwrites it. Every notification window
        /// then positions itself with the offset of the most recently constructed one.
        /// </summary>
        private static double _offset;
        public int NotificationIndex { get; set; }
        public NotificationWindow(TopNotification notification, int index, double offset = 0)
        {
            if (WpfApplication.GetInstance().GetAppSettings().MainPageVm is not null)
            {
                DataContext = WpfApplication.GetInstance().GetAppSettings().MainPageVm;
            }
            else
            {
                DataContext = WpfApplication.GetInstance().GetAppSettings().LoginPageVm;
            }
            Notification = notification;
            NotificationIndex = index;
            _offset = offset;

            InitializeComponent();

            _logger.Info("Notification window created. " + WindowStateReader.DescribeWindowState());
        }
        #endregion

        #region "Events"

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            AdjustWindowPosition(this);
            // The delay runs off the UI thread. The close is marshalled back through the
            // dispatcher and goes through AppShell by index rather than closing this window
            // directly.
            Task.Run(async () =>
            {
                await Task.Delay(10000);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _logger.Info($"Notification window {NotificationIndex} auto-close timer elapsed. {WindowStateReader.DescribeWindowState()}");
                    AppShell.CloseNotification(NotificationIndex);
                });
            });
        }


        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            _logger.Info("Notification window closed. " + WindowStateReader.DescribeWindowState());
        }
        #endregion

        #region "Highlight the window when notification appears"

        [DllImport("user32.dll")]
        internal static extern int SetWindowCompositionAttribute(IntPtr hwnd, ref WindowCompositionAttributeData data);

        public static void AdjustWindowPosition(Window window)
        {
            var helper = new WindowInteropHelper(window);
            var currentScreen = Forms.Screen.FromHandle(helper.Handle);
            var workingArea = SystemParameters.WorkArea;
            // SystemParameters.WorkArea is the primary display's work area in device-independent
            // units. For example, a right edge of 1920 and a width of 360 give Left 1544, and a
            // top of 0 with an offset of 90 gives Top 106.
            window.Left = workingArea.Right - window.Width - 16;   // Right Position With offset
            window.Top = workingArea.Top + _offset + 16;             // Top Position with offset
        }

        #endregion
    }
}
