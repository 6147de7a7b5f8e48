/*
 * Static hub for the WPF client's window and lifecycle handling. A static constructor builds the
 * shared commands (quit, navigate, open link, show window, logout, child back, mouse down), and
 * views fetch them through getters. The remaining methods show, hide and close the main, quick
 * access, onboarding and notification windows, whose references and map live in static fields, so
 * every caller sees the same instances. Quitting runs in a fixed order: optional event report,
 * optional connection teardown, service shutdown over IPC, hook removal, a bounded wait for the
 * service's stopping mutex, then Application.Shutdown. Logout passes through one semaphore so only
 * one IPC logout runs at a time.
 */
using BrowserLauncher;
using ClientUi;
using GalaSoft.MvvmLight.Command;
using Microsoft.Xaml.Behaviors.Core;
using NavigationExtensions;
using NLog;
using Reporting;
using DorlaTor;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.NamedPipesIpc.Proxies;
using DorlaTor.SkinManagement;
using DorlaTor.ViewModel;
using DorlaTor.ViewModel.ExternalModulesWrappers;
using DorlaTor.Views;
using DorlaTor.Views.QuickAccess;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace App.Shell
{
    using EventReporting = global::Reporting.EventReporting; // the service's EventReporting namespace would hide the class here
    public static class AppShell
    {
        private static Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Initial count 1 makes this a lock for LogoutAsync: a second caller waits until the first
        /// releases it in its finally block.
        /// </summary>
        private static readonly SemaphoreSlim LogoutSemaphore = new SemaphoreSlim(1);
        /// <summary>
        /// Set by Quit just before hooks are removed; IsQuitting exposes it to other code.
        /// </summary>
        private static bool isQuitting = false;
        public static ICommand QuitApp { get; private set; }
        public static QuickAccessWindow quickAccessWindow;
        public static OnboardingWindow onboardingWindow;

        /// <summary>
        /// Open notification windows keyed by the index they were created with; keys are not
        /// renumbered when one closes, so gaps can appear.
        /// </summary>
        private static Dictionary<int, NotificationWindow> NotificationWindows = new Dictionary<int, NotificationWindow>();
        /// <summary>
        /// Key for the next notification; only reset to 0 when the map becomes empty or all
        /// notifications are closed.
        /// </summary>
        private static int NotificationIndex = 0;

        private static RelayCommand<Type> navigateCommand;
        public static RelayCommand<string> OpenInBrowser { get; private set; }
        /// <summary>
        /// Cleared by ShowNotification; restored only through SetLayoutIdle.
        /// </summary>
        private static bool layoutIdle = true;
        private static ICommand logoutCommand;
        private static ICommand showWindowCommand;
        private static ICommand childNavigateBackCommand;
        private static ICommand mouseDownCommand;

        public static bool IsQuitting()
        {
            return isQuitting;
        }

        public static RelayCommand<Type> GetNavigateCommand()
        {
            return navigateCommand;
        }

        public static bool IsLayoutIdle()
        {
            return layoutIdle;
        }

        public static void SetLayoutIdle(bool value)
        {
            layoutIdle = value;
        }

        public static ICommand GetShowWindowCommand()
        {
            return showWindowCommand;
        }

        public static ICommand GetLogoutCommand()
        {
            return logoutCommand;
        }

        public static ICommand GetChildNavigateBackCommand()
        {
            return childNavigateBackCommand;
        }

        public static ICommand GetMouseDownCommand()
        {
            return mouseDownCommand;
        }

        /// <summary>
        /// Builds every shared command once, on first use of the class, so the getters below always
        /// return the same instances.
        /// </summary>
        static AppShell()
        {
            // create event handlers

            QuitApp = new RelayCommand(() =>
            {
                // The main window is brought forward first so the exit confirmation appears over a
                // visible window.
                ShowMainWindow();

                // With a loaded main page, its own exit flow (which takes a confirmation code
                // service) decides; without one a plain confirmation dialog is used. Declining
                // either returns before anything is hidden.
                if (WpfApplication.Current.Context.MainPageVm != null)
                {
                    if (WpfApplication.Current.Context.MainPageVm is MainPageVm mainPageVm3
                        && !mainPageVm3.OpenExitWindow(new ConfirmationCodeService(), new ConfirmationDialogWindowWrapper(), new CodeConfirmationWindowWrapper()))
                        return;
                }
                else if (!OpenConfirmationDialog(
                    ConfirmationDialogVm.ConfirmationDialogType.Exit,
                    SkinManager.Default.ExitWindowTitle,
                    SkinManager.Default.ExitWindowText))
                {
                    return;
                }

                // Hiding and quitting are queued on the dispatcher rather than run inline, so the
                // command handler returns first; Quit then runs with event reporting and
                // disconnect enabled.
                WpfApplication.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    foreach (var window in Application.Current.Windows.OfType<Window>())
                    {
                        window.Hide();
                    }

                    Quit(true, true);
                }));
            });

            navigateCommand = new RelayCommand<Type>((pageType) =>
            {
                NavigationServiceExtensions.NavigateToType(WpfApplication.Current.GetNavigationService(), pageType, null);
            }, (pageType) =>
            {
                // CanExecute refuses a null type and the page already shown, detected by its type
                // name appearing in the current source URI; e.g. a source ending in
                // SettingsPage.xaml with SettingsPage requested yields false. Any page is allowed
                // when nothing has been navigated yet.
                if (pageType == null)
                    return false;
                var navService = WpfApplication.Current.GetNavigationService();
                return navService.CurrentSource == null || !navService.CurrentSource.OriginalString.Contains(pageType.Name);
            });

            OpenInBrowser = new RelayCommand<string>((url) =>
            {
                BrowserLink.OpenUrl(url);
            }, (url) =>
            {
                // Blank or whitespace URLs disable the command, so OpenUrl only receives non-empty
                // text.
                return !String.IsNullOrWhiteSpace(url);
            });

            showWindowCommand = new RelayCommand(ShowMainWindow);

            logoutCommand = new ActionCommand(OnLogoutRequested);

            childNavigateBackCommand = new ActionCommand(OnChildNavigateBack);

            mouseDownCommand = new RelayCommand<MouseButtonEventArgs>((args) =>
            {
            },
            (args) =>
            {
                // Enabled only once a main page view model exists.
                return WpfApplication.Current.Context.MainPageVm != null;
            });
        }

        /// <summary>
        /// Shows a modal confirmation and returns true only when the dialog result is true; a null
        /// result counts as false.
        /// </summary>
        private static bool OpenConfirmationDialog(ConfirmationDialogVm.ConfirmationDialogType dialogType, string header, string body)
        {
            ConfirmationDialogWindow confirmation = new ConfirmationDialogWindow();
            // The main window becomes owner only when no onboarding window is open.
            if (onboardingWindow == null)
            {
                confirmation.Owner = WpfApplication.Current.MainWindow;
            }

            confirmation.DialogType = dialogType;
            confirmation.HeaderText = header;
            confirmation.BodyText = body;
            confirmation.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            return confirmation.ShowDialog().GetValueOrDefault();
        }

        /// <summary>
        /// Shows QuickAccessWindow.
        /// </summary>
        public static void ShowQuickAccess()
        {
            // The first call creates the window; later calls refresh its view model and, once it
            // has been loaded, recompute its position. A failed reposition is logged and the
            // window is shown where it last was.
            if (quickAccessWindow == null)
            {
                quickAccessWindow = new QuickAccessWindow();
            }
            else
            {
                quickAccessWindow.UpdateVm();
                if (quickAccessWindow.IsLoaded)
                {
                    try
                    {
                        QuickAccessWindow.AdjustWindowPosition(quickAccessWindow);
                    }
                    catch (Exception ex)
                    {
                        Log.Warn(ex, "Quick access reposition failed, showing at last known position");
                    }
                }
            }

            quickAccessWindow.Show();
            var quickWindow = quickAccessWindow;
            if (quickWindow != null)
            {
                if (!quickWindow.Activate())
                {
                    Log.Warn("Quick access window activation failed");
                }

                // Toggling Topmost on and off raises the window above others without leaving it
                // pinned on top.
                quickWindow.Topmost = true;
                quickWindow.Topmost = false;
                quickWindow.Focus();
                Log.Info($"Quick access window shown at ({quickWindow.Left}, {quickWindow.Top}), " +
                         $"visible={quickWindow.IsVisible}, loaded={quickWindow.IsLoaded}");
            }
        }

        /// <summary>
        /// Closes QuickAccessWindow.
        /// </summary>
        public static void CloseQuickAccess()
        {
            // Nulling the field makes the next ShowQuickAccess build a fresh window instead of
            // reusing a closed one.
            quickAccessWindow?.Close();
            quickAccessWindow = null;
        }

        /// <summary>
        /// Hides QuickAccessWindow.
        /// </summary>
        public static void HideQuickAccess()
        {
            if (null == quickAccessWindow)
            {
                // A missing window is created before hiding, so after this call the field is not
                // null.
                quickAccessWindow = new QuickAccessWindow();
            }
            quickAccessWindow?.Hide();
        }

        public static void ShowOnboarding(bool closeNavigationWindow = false)
        {
            CloseQuickAccess();

            // Without the flag an existing onboarding window is left open while the field is
            // overwritten with the new one.
            if (closeNavigationWindow && onboardingWindow != null)
            { 
                onboardingWindow.Close();
            }

            onboardingWindow = new OnboardingWindow()
            {
                Topmost = true
            };
            onboardingWindow.Show();
            onboardingWindow?.Activate();
            onboardingWindow?.Focus();
        }

        /// <summary>
        /// Opens a notification above the widget.
        /// </summary>
        /// <param name="notification">Notification which should be shown to the user.</param>
        /// <param name="showWhenQuickAccessActive">Option ot show the notification even if the quick access window is active.</param>
        /// <param name="showWhenMainWindowActive">Option to show the notification even if the main window is active.</param>
        public static void ShowNotification(TopNotification notification, bool showWhenQuickAccessActive = false, bool showWhenMainWindowActive = false)
        {
            // Suppressed when the main window or quick access window is active, unless the
            // matching flag allows it.
            if (!showWhenMainWindowActive && (Application.Current.MainWindow?.IsActive ?? false))
                return;

            if (!showWhenQuickAccessActive && (quickAccessWindow?.IsActive ?? false))
                return;

            double top = 0;

            // Finds the nearest lower key still present so the new window stacks below it. The
            // loop checks i-1 from NotificationIndex down, so with windows at keys 0 and 2 and
            // NotificationIndex 3, key 2 is found and top becomes its Top plus Height. With no
            // earlier window, top stays 0.
            if (NotificationIndex > 0)
            {
                for (int i = NotificationIndex; i >= 0; i--)
                {
                    if (NotificationWindows.ContainsKey(i - 1))
                    {
                        top = NotificationWindows[i - 1].Top + NotificationWindows[i - 1].Height;
                        break;
                    }
                }
            }

            // Marked non-idle even when the notification turns out to be a duplicate.
            SetLayoutIdle(false);

            if (!IsNotificationExist(notification))
            {
                var notificationWindow = new NotificationWindow(notification, NotificationIndex, top)
                {
                    Topmost = true
                };

                // The window is stored under the current index before the index advances, so
                // CloseNotification with that index can find it.
                NotificationWindows.Add(NotificationIndex, notificationWindow);
                notificationWindow.Show();

                NotificationIndex += 1;
            }
        }

        /// <summary>
        /// Checks if notification already exist to avoid duplication.
        /// </summary>
        /// <param name="notification">Notification which should be shown to the user.</param>
        /// <returns>True/False</returns>
        private static bool IsNotificationExist(TopNotification notification)
        {
            try
            {
                // Duplicates are matched on MessagePt1 text only; other fields of the notification
                // are ignored. Any error is logged and treated as no duplicate, so the
                // notification is shown.
                return NotificationWindows?.Values.Any(x => x?.Notification?.MessagePt1 == notification?.MessagePt1) ?? false;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "IsNotificationExist Failed");
                return false;
            }
        }

        /// <summary>
        /// Closes an opened notification window.
        /// </summary>
        public static void CloseNotification(int index)
        {
            // Unknown indices are ignored. Only when the last window closes does the index go back
            // to 0; e.g. closing key 0 while key 1 remains keeps NotificationIndex at 2.
            if (!NotificationWindows.ContainsKey(index))
                return;

            NotificationWindows[index].Close();
            NotificationWindows.Remove(index);

            if (!NotificationWindows.Any())
                NotificationIndex = 0;
        }

        public static void CloseAllNotifications()
        {
            // The map is cleared after the loop rather than inside it, and the index is reset so
            // the next notification stacks from the top again.
            foreach (var notification in NotificationWindows)
            {
                notification.Value.Close();
            }

            NotificationWindows.Clear();
            NotificationIndex = 0;
        }

        /// <summary>
        /// Close App onboarding
        /// </summary>
        public static void CloseOnboardingWindow()
        {
            onboardingWindow?.Close();
            onboardingWindow = null;
        }

        public static void DismissOnboarding()
        {
            // Same effect as CloseOnboardingWindow: close if open, then drop the reference.
            onboardingWindow?.Close();
            onboardingWindow = null;
        }

        public static void ShowMainWindow()
        {
            try
            {
                // Only ArgumentException is caught and logged; any other exception reaches the
                // caller.
                ShowMainWindowCore();
            }
            catch (ArgumentException argumentException)
            {
                Log.Error(argumentException);
            }
        }

        private static void ShowMainWindowCore()
        {
            var context = WpfApplication.Current?.Context;
            var window = Application.Current.MainWindow;

            // While onboarding is open, no other window is shown by this call.
            if ((@onboardingWindow != null))
            {
                Log.Info("Show window skipped, onboarding window is already open");
                return;
            }

            // Branches in order: a normal main window is re-activated, a visible minimized one is
            // restored, a missing or loading main page leads to onboarding, and otherwise the
            // quick access window is used.
            if ((@window != null) && (@window.WindowState == WindowState.Normal))
            {
                (@window as NavigationWindow)?.EnsureOnScreen();
                if ((@window.Activate()))
                {
                    Log.Info("Show window, main window already normal, activated");
                }
                else
                {
                    // When Activate returns false, minimizing and restoring the window before a
                    // second Activate gives it another chance to come to the foreground.
                    Log.Warn("Show window, main window already normal, activation failed, cycling window state");
                    System.Windows.Application.Current.MainWindow.WindowState = WindowState.Minimized;
                    System.Windows.Application.Current.MainWindow.WindowState = WindowState.Normal;
                    System.Windows.Application.Current.MainWindow.Activate();
                }
            }
            else if (@window?.IsVisible == true && @window.WindowState == WindowState.Minimized)
            {
                Log.Info("Show window, restoring minimized main window");
                System.Windows.Application.Current.MainWindow.WindowState = WindowState.Normal;
                (@window as NavigationWindow)?.EnsureOnScreen();
                System.Windows.Application.Current.MainWindow.Activate();
            }
            else if (@context?.MainPageVm == null || @context.MainPageVm.IsLoading)
            {
                // A missing context, a missing main page view model or one still loading all count
                // as not ready.
                Log.Info($"Show window, showing onboarding window, context={@context != null}, " +
                         $"mainPageVm={@context?.MainPageVm != null}, loading={@context?.MainPageVm?.IsLoading}");
                ShowOnboarding();
            }
            else
            {
                var quickWindow = quickAccessWindow;
                var deactivatedQuick = quickWindow?.IsDeactivated ?? false;
                Log.Info("Show window, quick access, deactivated=" + ((@quickWindow == null) ? "none" : deactivatedQuick.ToString()));

                // An existing window flagged as deactivated is not shown for this call; the flag
                // is cleared below either way, so the next call shows it.
                if ((@quickWindow == null) || !(deactivatedQuick))
                {
                    ShowQuickAccess();
                }

                var shownQuickWindow = quickAccessWindow;
                if (@shownQuickWindow != null) shownQuickWindow.IsDeactivated = false;
            }
        }

        public static void RestoreMainWindow()
        {
            if (System.Windows.Application.Current.MainWindow == null)
                return;

            NavigationWindow.RecoverAltTab(System.Windows.Application.Current.MainWindow);
            System.Windows.Application.Current.MainWindow.ShowInTaskbar = true;
            System.Windows.Application.Current.MainWindow.WindowState = WindowState.Normal;
            // WindowStyle goes to None before AllowsTransparency is set, because WPF accepts
            // transparency only on a window without a standard frame.
            if (!System.Windows.Application.Current.MainWindow.AllowsTransparency)
            {
                System.Windows.Application.Current.MainWindow.WindowStyle = WindowStyle.None;
                System.Windows.Application.Current.MainWindow.AllowsTransparency = true;
            }
            (System.Windows.Application.Current.MainWindow as NavigationWindow)?.EnsureOnScreen();
            System.Windows.Application.Current.MainWindow.Show();
            System.Windows.Application.Current.MainWindow.Activate();
            // Same Topmost toggle as in ShowQuickAccess, bringing the window forward without
            // pinning it.
            System.Windows.Application.Current.MainWindow.Topmost = true;
            System.Windows.Application.Current.MainWindow.Topmost = false;
            System.Windows.Application.Current.MainWindow.Focus();
        }

        public static void RestartApp(bool userTriggered = false, bool disconnectAll = false)
        {
            // The new instance is launched with the restart argument before this one quits; Quit
            // then also stops the service.
            Process.Start(DorlaTorProcess.ExePath, JumpListArguments.Restart);

            Quit(userTriggered, disconnectAll, stopService: true);
        }

        public static void RemoveBlockingClosureHooks2()
        {
            Log.Info("RemoveBlockingClosureHooks() called");
            // Invoke is synchronous, so both hooks are removed before Quit goes on to shut down,
            // whichever thread calls it.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                (System.Windows.Application.Current as DorlaTor.WpfApplication)?.UninstallProgrammaticallyOnlyMouseHook();
                (System.Windows.Application.Current.MainWindow as NavigationWindow)?.UninstallHook();
            });
        }


        public static void Quit(bool userTriggered = false, bool disconnectAll = false, bool stopService = true)
        {
            Log.Info("Quitting app" + (userTriggered ? " due to user action." : "."));

            if (userTriggered)
            {
                // Blocks until the quit event report completes, so it is sent before the process
                // exits.
                EventReporting.ReportEventAsync(ReportingEvent.BuildQuitAppEvent(true), true).GetAwaiter().GetResult();
            }

            if (disconnectAll)
            {
                // Execute the disconnect asynchronously, while allowing current thread to proceed.
                var disconnectTask = AppShell.DisconnectAllInBackground(WpfApplication.Current?.Context?.MainPageVm, "Disconnect VPN triggered by app quit.");
                // Wait for disconnect process to finish before proceeding with the app quit.
                Log.Info("Waiting for triggering VPN disconnect on quit.");
                // Blocks the quitting thread. The disconnect itself runs on a pool thread via
                // DisconnectAllInBackground, and its errors are logged, not thrown.
                disconnectTask.GetAwaiter().GetResult();
                Log.Info("Finished waiting VPN disconnect triggering on quit.");
            }

            ServiceUiClient serviceClient = WpfApplication.Current.GetServiceUiClient();
            if (serviceClient != null)
            {
                // stopService is passed through, so the service is told whether to stop along with
                // the UI.
                serviceClient.Shutdown(stopService);
            }

            AppShell.isQuitting = true;
            AppShell.RemoveBlockingClosureHooks2();

            // wait up to 5s for the service to acquire its stopping mutex BEFORE we tear the app (and the tray icon
            // it owns) down.
            if (stopService)
                WaitForServiceToAcquireStopSignal();

            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Polls about every 50 ms for up to 5 seconds, roughly 100 checks, and returns as soon as
        /// the stopping mutex can be opened. Either outcome lets Quit continue; a timeout only adds
        /// a warning. The deadline uses UTC time, while the Stopwatch supplies the elapsed
        /// milliseconds for the log.
        /// </summary>
        private static void WaitForServiceToAcquireStopSignal()
        {
            const int waitSeconds = 5;
            string mutexName = DorlaTorProcess.ServiceStoppingMutexName;

            Log.Info($"Waiting up to {waitSeconds}s for service to acquire {mutexName}...");

            var sw = Stopwatch.StartNew();
            var deadline = DateTime.UtcNow.AddSeconds(waitSeconds);
            while (DateTime.UtcNow < deadline)
            {
                if (IsServiceMutexPresent())
                {
                    Log.Info($"Service acquired {mutexName} after {sw.ElapsedMilliseconds}ms; proceeding with quit.");
                    return;
                }

                Thread.Sleep(50);
            }

            Log.Warn($"Service did not create {mutexName} within {waitSeconds}s; proceeding with quit.");
        }

        private static void OnLogoutRequested()
        {
            // With a loaded main page, the window is shown and its logout flow must confirm;
            // declining returns without logging out. Without a main page, logout starts directly.
            if (WpfApplication.Current.Context.MainPageVm != null)
            {
                ShowMainWindow();
                if (WpfApplication.Current.Context.MainPageVm is MainPageVm mainPageVm2
                    && !mainPageVm2.OpenLogoutWindow(new ConfirmationCodeService(), new ConfirmationDialogWindowWrapper(), new CodeConfirmationWindowWrapper()))
                    return;
            }
            // Started without waiting, so this handler returns while the logout runs on.
            LogoutAsync(null, true);
        }

        /// <summary>
        /// The command parameter is cast to LogoutNotification and passed on. No confirmation is
        /// asked, and the logout counts as app-triggered.
        /// </summary>
        private static void OnChildNavigateBack(object a)
        {
            if (WpfApplication.Current.Context.MainPageVm != null)
            {
                ShowMainWindow();
            }
            LogoutAsync((LogoutNotification)a);
        }

        /// <summary>
        /// Serialized by LogoutSemaphore, so overlapping requests run one after another. The
        /// user-triggered report is not awaited; the IPC logout is. Failures are logged and
        /// rethrown to the awaiting caller.
        /// </summary>
        public static async Task LogoutAsync(LogoutNotification notification = null, bool triggeredByUser = false)
        {
            try
            {
                // Prevent multiple simultaneous Logout operations
                await LogoutSemaphore.WaitAsync();

                // Report logout (only when user action triggered)
                if (triggeredByUser)
                {
                    _ = EventReporting.ReportEventAsync(
                        ReportingEvent.BuildEvent("", "workspace|logout"), false);
                }

                // Trigger logout
                var triggeredBy = triggeredByUser ? "User" : "App";
                Log.Info($"{triggeredBy} triggered Signout");
                await new LoginSvcClient(WpfApplication.Current.GetServiceUiClient().IpcCallInvoker).Logout(notification);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                throw;
            }
            finally
            {
                LogoutSemaphore.Release();
            }
        }

        /// <summary>
        /// Disconnects all active connections in the background.
        /// </summary>
        /// <param name="mainVm">The main page ViewModel containing the active connections state.</param>
        /// <param name="disconnectReason">The reason for the disconnection (used for logging).</param>
        /// <returns>A task completing when the background disconnect operation finishes.</returns>
        private static Task DisconnectAllInBackground(MainPageVm mainVm, string disconnectReason)
        {
            // A null view model means nothing to disconnect, so an already completed task is
            // returned.
            if (null == mainVm)
                return Task.CompletedTask;

            // Task.Run starts the disconnect on the thread pool rather than the calling thread.
            // Exceptions are logged and swallowed, so the returned task completes without
            // faulting.
            return Task.Run(async () =>
            {
                try
                {
                    await mainVm.DisconnectAllActiveConnections(disconnectReason);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Unexpected error while " + disconnectReason);
                }
            });
        }

        /// <summary>
        /// Returns true when a mutex with the service stopping name exists. The opened handle is
        /// disposed right away so this process does not keep it, and any exception is read as
        /// absent.
        /// </summary>
        internal static bool IsServiceMutexPresent()
        {
            System.Threading.Mutex mutex = null;
            try
            {
                return Mutex.TryOpenExisting(DorlaTorProcess.ServiceStoppingMutexName, out mutex);
            }
            catch
            {
                return false;
            }
            finally
            {
                mutex?.Dispose();
            }
        }
    }
}
