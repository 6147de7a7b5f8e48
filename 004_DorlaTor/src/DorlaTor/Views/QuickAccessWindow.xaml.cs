/*
 * Hosts the quick-access popup, which reuses the main page view model with IsQuickAccess set.
 * WindowPlacement.ComputeToastPosition places it using the WPF work area and the primary screen's
 * pixel rectangles. It is re-placed when it loads, when its size changes, and through a queued
 * reposition when display settings change. Deactivation or Escape hides it through the shell
 * unless closing is disabled. Closing unsubscribes the static display event and clears the shell's
 * reference to it.
 */
using LogManager = NLog.LogManager;
using NLog;
using DorlaTor.ViewModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using Forms = System.Windows.Forms;
using Microsoft.Extensions.DependencyInjection;
using System.Threading.Tasks;
using System;
using DorlaTor.Helpers;
using Point = System.Windows.Point;
using System.Windows.Controls;
using App.Shell;
using WindowDiagnostics;
using WindowPositioning;

namespace DorlaTor.Views
{
    /// <summary>
    /// Interaction logic for QuickAccess.xaml
    /// </summary>
    public partial class QuickAccessWindow : Window
    {

        #region "Members"
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// While true, deactivation leaves the window open; DisableClosing and EnableClosing toggle
        /// it.
        /// </summary>
        private bool _closingDisabled = false;
        #endregion

        [DllImport("user32.dll")]
        internal static extern int SetWindowCompositionAttribute(IntPtr hwnd, ref WindowCompositionAttributeData data);

        /// <summary>
        /// Set when deactivation hides the window, and cleared about 200 ms later.
        /// </summary>
        public bool IsDeactivated { get; set; }

        #region "Construction / Destruction"
        public QuickAccessWindow()
        {
            // Runs before InitializeComponent so the XAML bindings see the view model; when no
            // main page view model exists yet, DataContext is left unset.
            UpdateVm();
            InitializeComponent();
            MouseDown += Window_MouseDown;
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;

            _logger.Info("Quick-access window created. " + WindowStateReader.DescribeWindowState());
        }

        private void OnDisplaySettingsChanged(object? sender, EventArgs e)
        {
            // Unlike the main window, no completion callback is passed.
            WindowPlacement.QueueReposition(this, () => AdjustWindowPosition(this), null);
        }

        public void UpdateVm()
        {
            var mainPageVm = WpfApplication.GetInstance()?.GetAppSettings()?.MainPageVm;
            if (mainPageVm is null)
            {
                return;
            }

            // Sets IsQuickAccess on the same view model object that is assigned as DataContext
            // below.
            mainPageVm.IsQuickAccess = true;
            DataContext = mainPageVm;
        }

        void Window_Loaded(object sender, RoutedEventArgs e) => AdjustWindowPosition(this);

        public void DisableClosing()
        {
            _closingDisabled = true;
        }

        public void EnableClosing()
        {
            _closingDisabled = false;
        }

        void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // The SystemEvents event is static, so unsubscribing here lets the closed window be
            // released.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
            AppShell.quickAccessWindow = null;

            _logger.Info("Quick-access window closed. " + WindowStateReader.DescribeWindowState());
        }

        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);

            if (_closingDisabled) return;

            // When the shell's layout is not idle, this deactivation only marks it idle and the
            // window stays open; a later deactivation hides it.
            if (!AppShell.IsLayoutIdle())
            {
                AppShell.SetLayoutIdle(true);
                return;
            }
            try
            {
                AppShell.HideQuickAccess();
                IsDeactivated = true;

                // The continuation clears IsDeactivated after roughly 200 ms. Any exception from
                // hiding is swallowed.
                Task.Delay(200).ContinueWith(t => IsDeactivated = false);
            }
            catch { }
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            if (e.Key == Key.Escape)
            {
                AppShell.HideQuickAccess();
            }
        }
        #endregion

        #region Reposition the AccessWindow

        public static void AdjustWindowPosition(Window window, double? height = null)
        {
            //At times, the window could be queried in an invalid state (Width/Height being NaN or the work area is empty).
            //Do not attempt to reposition the window, if the state is invalid.
            try
            {
                // The explicit height from SizeChanged is passed first, with Height and
                // ActualHeight as the alternatives NullableOrFallback chooses from.
                var windowHeight = WindowPlacement.NullableOrFallback(height, window.Height, window.ActualHeight);
                var workArea = SystemParameters.WorkArea;
                // For example, a zero-height work area or a NaN width logs a warning and leaves
                // Left and Top unchanged.
                if (workArea.Width <= 0 || workArea.Height <= 0 ||
                    double.IsNaN(windowHeight) || windowHeight <= 0 ||
                    double.IsNaN(window.Width) || window.Width <= 0)
                {
                    _logger.Warn($"Skipping {window.GetType().Name} reposition, work area {workArea.Width}x{workArea.Height}, size {window.Width}x{windowHeight}");
                    return;
                }

                // Winforms reports pixels and WorkingArea leaves room for the
                // taskbar, which docks to any screen edge.
                var primaryScreen = Forms.Screen.PrimaryScreen;
                if (primaryScreen is null)
                {
                    _logger.Warn($"Skipping {window.GetType().Name} reposition, no primary screen");
                    return;
                }

                // The WPF work area is in device-independent units, while the primary screen
                // rectangles are in pixels; ComputeToastPosition receives both, along with the
                // window size.
                var target = WindowPlacement.ComputeToastPosition(workArea,
                    ToRect(primaryScreen.Bounds), ToRect(primaryScreen.WorkingArea),
                    new Size(window.Width, windowHeight));

                window.Left = target.X;
                window.Top = target.Y;
                _logger.Info($"{window.GetType().Name} repositioned to ({target.X}, {target.Y}), " + $"work area {workArea}, size {window.Width}x{windowHeight}");
            }
            catch (Exception ex)
            {
                // Exceptions are logged and never rethrown, so the Loaded, SizeChanged and
                // display-change callers carry on.
                _logger.Warn(ex, "Failed to reposition " + window.GetType().Name);
            }

        }

        private static Rect ToRect(System.Drawing.Rectangle rectangle)
        {
            // A plain field copy with no DPI scaling; for example, Rectangle(0, 0, 1920, 1040)
            // becomes Rect(0, 0, 1920, 1040).
            return new Rect(rectangle.Left, rectangle.Top, rectangle.Width, rectangle.Height);
        }

        private void QuickAccessWindow_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Passes the new height so placement uses the size reported by this event.
            AdjustWindowPosition(this, e.NewSize.Height);
        }
        #endregion
    }
}
