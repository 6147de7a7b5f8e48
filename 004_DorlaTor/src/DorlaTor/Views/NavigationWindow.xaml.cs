/*
 * Hosts the app's main navigation window, which starts hidden and minimized to the tray on the
 * login page, and turns close requests into minimizing unless the shell is quitting. A message
 * hook is installed once the HWND exists; it intercepts close commands and relays power broadcasts
 * through the messenger. Position tracking debounces LocationChanged with a 500 ms timer and
 * defers saving for a settle window after display changes. Accepted placements go to the placement
 * tracker, which persists them after each timer tick and again on close. Static system event
 * handlers are added in the constructor and removed in OnClosed.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Navigation;
using App.Shell;
using GalaSoft.MvvmLight.Messaging;
using JumpLists;
using MainWindowPlacement;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using DorlaTor.Helpers;
using DorlaTor.Messages;
using DorlaTor.ViewModel;
using TickTiming;
using WindowDiagnostics;
using WindowPositioning;
using LogManager = NLog.LogManager;

namespace DorlaTor.Views
{
    public partial class NavigationWindow : System.Windows.Navigation.NavigationWindow
    {
        #region Fields

        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        private static readonly TimeSpan _positionSaveDelay = TimeSpan.FromMilliseconds(500);
        private static readonly TimeSpan _displaySettleWindow = TimeSpan.FromMilliseconds(1500);
        /// <summary>
        /// The 1500 ms settle time plus the 500 ms save delay gives 2000 ms; a position recorded
        /// sooner than that after a display change is deferred.
        /// </summary>
        private static readonly TimeSpan _displaySuppressWindow = _displaySettleWindow + _positionSaveDelay;

        /// <summary>
        /// MarkStart restarts this counter on each display settings change. Its elapsed time gates
        /// RecordSettledPosition, and while it reports running, LocationChanged does not arm the
        /// save timer.
        /// </summary>
        private readonly TickCounter _suppression = new();
        /// <summary>
        /// Resolved from the application's service provider when the field is initialized, so the
        /// provider must be ready before the window is constructed.
        /// </summary>
        private readonly MainWindowPlacementTracker _layoutCache = WpfApplication.GetServiceProvider().GetRequiredService<MainWindowPlacementTracker>();
        private readonly System.Windows.Threading.DispatcherTimer _positionSaveTimer;
        #endregion

        #region Construction and lifetime management

        public NavigationWindow()
        {
            Visibility = Visibility.Hidden;
            MinimizeToTray();
            Source = new Uri("/Views/LoginPage.xaml", UriKind.Relative);
            MouseDown += Window_MouseDown;
            Activated += _navigationWindow_Activated;
            // Navigated shares the Activated handler, so the jump list is refreshed on every page
            // change as well as on activation.
            Navigated += _navigationWindow_Activated;
            StateChanged += OnWindowStateChanged;
            IsVisibleChanged += OnWindowIsVisibleChanged;

            // SystemEvents are static, so these subscriptions keep the window reachable until
            // OnClosed removes them.
            SystemEvents.PowerModeChanged += PowerModeChanged;
            SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;

            // Background priority means ticks run only after higher-priority dispatcher work, such
            // as input and rendering, has been processed.
            _positionSaveTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
            {
                Interval = _positionSaveDelay
            };
            _positionSaveTimer.Tick += OnPositionSaveTick;
            LocationChanged += OnWindowLocationChanged;

            // By default, images shown through the System.Windows.Controls.Image control, as well as via ImageBrush or DrawingBrush objects, are rendered using an interpolation algorithm that gives preference to creating a smooth appearance in the final image
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);

            _logger.Info("Main window created. " + WindowStateReader.DescribeWindowState());

            // After a silent install, or when IsKillSwitchEnabled2 is set, onboarding is skipped
            // and DpcCheckPassed is cleared; otherwise the onboarding window is shown.
            if (WpfApplication.GetInstance().GetAppSettings().IsSilentInstall() ||
                    WpfApplication.GetInstance().GetAppSettings().IsKillSwitchEnabled2)
            {
                _logger.Info("App started after silent install, don't show OnboardingWindow and clear set IsFirstSessionFlag to false");
                WpfApplication.GetInstance().GetAppSettings().DpcCheckPassed = false;
            }
            else
            {
                AppShell.ShowOnboarding(false);
            }
        }

        /// <summary>
        /// The window is closing, the last chance to record the position.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            try
            {
                // Failures are logged and swallowed, so a save error cannot stop the close from
                // proceeding.
                RecordSettledPosition();
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Failed to record the main window position on close");
            }

            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            try
            {
                // The finally block releases the static SystemEvents handlers and the timer even
                // if removing the hook throws.
                UninstallHook();
            }
            finally
            {
                SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
                SystemEvents.PowerModeChanged -= PowerModeChanged;
                LocationChanged -= OnWindowLocationChanged;
                _positionSaveTimer.Tick -= OnPositionSaveTick;
                _positionSaveTimer.Stop();

                // Writes out whatever placement is cached, including one just recorded in
                // OnClosing.
                _layoutCache.PersistPlacement();
            }

            // The null-conditional chain tolerates the application or its settings already being
            // gone during shutdown.
            WpfApplication.GetInstance()?.GetAppSettings()?.StatisticsPageVm?.SetWindowVisible(false);

            base.OnClosed(e);
            _logger.Info("Main window closed. " + WindowStateReader.DescribeWindowState());
        }
        #endregion

        #region Position tracking

        /// <summary>
        /// Records where the window rests.
        /// </summary>
        private void RecordSettledPosition()
        {
            // Only a normal, positioned window is recorded. Minimized or maximized states and
            // unset (NaN) Left or Top never overwrite the cached position.
            if (WindowState != WindowState.Normal || double.IsNaN(Left) || double.IsNaN(Top))
            {
                _logger.Trace($"Position not recorded: state {WindowState}, at ({Left}, {Top})");
                return;
            }

            var sinceDisplayChange = _suppression.GetElapsed();
            // Suppose this runs 1200 ms after a display change: 1200 < 2000, so the timer is
            // restarted. The check then repeats near 1700 ms and defers again, and passes near
            // 2200 ms.
            if (sinceDisplayChange < _displaySuppressWindow.TotalMilliseconds)
            {
                _logger.Trace($"Position deferred: display settled {sinceDisplayChange} ms ago");
                _positionSaveTimer.Start();
                return;
            }

            var source = PresentationSource.FromVisual(this)?.CompositionTarget;
            // Without a presentation source, for example before the HWND exists, there is no
            // composition target to pass to GetScreenWorkAreas, so nothing is recorded.
            if (source is null)
            {
                _logger.Trace("Position not recorded: no presentation source");
                return;
            }

            var bounds = WindowPlacement.GetWindowBounds(this);
            var workAreas = WindowPlacement.GetScreenWorkAreas(source);

            // Bounds without sufficient overlap with any work area are not saved, so an off-screen
            // position never replaces the cached one.
            if (!WindowPlacement.HasSufficientOverlap(bounds, workAreas))
            {
                _logger.Trace($"Position not recorded: {bounds} is not visible on any of {workAreas.Count} work areas");
                return;
            }

            // The cached placement's work area and count are checked against the current work
            // areas. On rejection, the mismatch is logged and the cache is left unchanged.
            if (!WindowPlacement.ShouldAcceptPlacement(_layoutCache.TryGetPlacement(out var cachedOrigin, out var cachedWorkArea, out var cachedCount), cachedWorkArea, workAreas, cachedCount))
            {
                WindowPlacement.LogUnmatchedWorkArea(_suppression, cachedWorkArea, workAreas, cachedCount);
                return;
            }

            // Stores the top-left corner together with the work area chosen by
            // FindLargestOverlappingScreen, which also receives the primary display's work area.
            var screenArea = WindowPlacement.FindLargestOverlappingScreen(bounds, workAreas, SystemParameters.WorkArea);
            _layoutCache.SetPlacement(bounds.Location, screenArea);
        }

        private void OnPositionSaveTick(object? sender, EventArgs e)
        {
            // Stopping first makes each tick one-shot; RecordSettledPosition restarts the timer
            // itself when it defers.
            _positionSaveTimer.Stop();

            try
            {
                RecordSettledPosition();
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Failed to record the main window position");
            }

            // Once per gesture, not once per position change
            _layoutCache.PersistPlacement();
        }

        private void OnWindowLocationChanged(object? sender, EventArgs e)
        {
            // Every move stops and restarts the 500 ms timer, so the save runs only after the
            // window has stayed still for 500 ms.
            _positionSaveTimer.Stop();  // A drag is still in progress

            if (_suppression.IsRunning())
            {
                return;
            }

            _positionSaveTimer.Start();
        }

        private void OnDisplaySettingsChanged(object? sender, EventArgs e)
        {
            // Marking first puts any save attempted during the reposition inside the 2000 ms
            // deferral window; MarkStart is also handed to QueueReposition as a callback.
            _suppression.MarkStart();

            WindowPlacement.QueueReposition(this, EnsureOnScreen, _suppression.MarkStart);
        }
        #endregion

        private void _navigationWindow_Activated(object? sender, EventArgs e)
        {
            // The page passed is the one in the application's main window, which may not be this
            // instance; content that is not a Page becomes null.
            if (Application.Current.MainWindow is not null)
                JumpListManager.RefreshJumpList(Application.Current.MainWindow.Content as Page);
        }

        private void OnWindowStateChanged(object? sender, EventArgs e) => UpdateStatisticsWindowVisibility();

        private void OnWindowIsVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e) => UpdateStatisticsWindowVisibility();

        /// <summary>
        /// The statistics view model is told the window is visible only when it is shown and not
        /// minimized, so both hiding and minimizing report false.
        /// </summary>
        private void UpdateStatisticsWindowVisibility()
        {
            var statPage = WpfApplication.GetInstance()?.GetAppSettings()?.StatisticsPageVm;
            statPage?.SetWindowVisible(IsVisible && WindowState != WindowState.Minimized);
        }

        private void PowerModeChanged(object? sender, PowerModeChangedEventArgs e)
        {
            // Forces a synchronous layout pass whenever the system power mode changes.
            UpdateLayout();
        }

        /// <summary>
        /// For moving the window
        /// </summary>
        private void Window_MouseDown(object? sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is pressed, so other buttons are filtered out
            // here.
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The hook needs the HwndSource, which exists only from this point on.
            InstallHook();
        }

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        static extern Int32 SetWindowLong(IntPtr hWnd, int nIndex, UInt32 dwNewLong);

        [DllImport("user32.dll", EntryPoint = "GetWindowLong", SetLastError = true)]
        static extern uint GetWindowLong(IntPtr hWnd, int nIndex);

        #region "Win Message Control"
        const int WM_CLOSE = 0x10;
        const int WM_POWERBROADCAST = 0x218;
        const int WM_SYSCOMMAND = 0x112;

        const int SC_CLOSE = 0xF060;

        const int GWL_EXSTYLE = -20;
        /// <summary>
        /// WS_EX_TOOLWINDOW keeps a window out of the taskbar and the Alt+Tab list.
        /// </summary>
        const UInt32 WS_EX_TOOLWINDOW = 0x80;

        /// <summary>
        /// Shared by every window passed to HideAltTab; RecoverAltTab restores whatever style the
        /// most recent HideAltTab call saved.
        /// </summary>
        static UInt32 _prevWindowLong;

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_POWERBROADCAST)
            {
                PowerEventCode pec = (PowerEventCode)wParam.ToInt32();
                // Unknown power event codes are ignored and no message is sent.
                if (!Enum.IsDefined(typeof(PowerEventCode), pec))
                {
                    return IntPtr.Zero;
                }
                // Messenger recipients run on a thread-pool thread, so the window procedure
                // returns at once, and any UI work in recipients must be marshalled back to the
                // dispatcher.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    PowerEventMessage message = new PowerEventMessage(pec);
                    Messenger.Default.Send(message);
                });

                return IntPtr.Zero;
            }

            // Outside a quit, both WM_CLOSE and the system menu Close command are marked handled
            // and turned into minimizing to the tray. During a quit they pass through, and the
            // window closes normally.
            if (!AppShell.IsQuitting())
            {
                switch (msg)
                {
                    case WM_CLOSE:
                        handled = true;
                        MinimizeToTray();
                        break;
                    case WM_SYSCOMMAND:
                        {
                            // The system uses the low four bits of the WM_SYSCOMMAND wParam, so
                            // they are masked off before comparing with SC_CLOSE.
                            int command = wParam.ToInt32() & 0xfff0;
                            if (command == SC_CLOSE)
                            {
                                handled = true;
                                MinimizeToTray();
                            }
                            break;
                        }
                }
            }

            return IntPtr.Zero;
        }
        #endregion

        private void MinimizeToTray()
        {
            // The window is minimized while it still has a taskbar button, then the button is
            // removed, and the tool-window style keeps it off Alt+Tab too.
            ShowInTaskbar = true;
            WindowState = WindowState.Minimized;
            ShowInTaskbar = false;

            HideAltTab(this);
        }

        public static void HideAltTab(Window window)
        {
            var handle = new WindowInteropHelper(window).Handle;
            // The previous extended style is saved for RecoverAltTab; only the tool-window bit is
            // added to it.
            _prevWindowLong = GetWindowLong(handle, GWL_EXSTYLE);
            SetWindowLong(handle, GWL_EXSTYLE, _prevWindowLong | WS_EX_TOOLWINDOW);
        }

        public static void RecoverAltTab(Window window)
        {
            var handle = new WindowInteropHelper(window).Handle;
            SetWindowLong(handle, GWL_EXSTYLE, _prevWindowLong);
        }

        #region Move the NavigationWindow if Display property changed.

        internal void EnsureOnScreen()
        {
            // Delegates to WindowPlacement with this window's placement tracker and suppression
            // counter; it is queued from OnDisplaySettingsChanged.
            WindowPlacement.EnsureOnScreen(this, _layoutCache, _suppression);
        }
        #endregion

        #region Interop
        private HwndSource? _source;
        /// <summary>
        /// Removing the hook clears _source, so repeated calls do nothing.
        /// </summary>
        public void UninstallHook()
        {
            if (_source is not null)
            {
                _source.RemoveHook(WndProc);
                _source = null;
            }
        }

        private void InstallHook()
        {
            _source = PresentationSource.FromVisual(this) as HwndSource;
            _source!.AddHook(WndProc);
        }
        #endregion
    }
}
