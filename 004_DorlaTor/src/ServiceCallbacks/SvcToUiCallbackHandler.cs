/*
 * Receives callbacks from the background service over a gRPC hub and turns them into changes to
 * the WPF app's session state, view models and page navigation. The constructor gives a
 * CallbackRegistry three handlers. When OnServiceConnected runs, ConnectToServiceHub opens an
 * ISvcToUiHub with this object as the callback target and starts a loop that pings the hub every
 * two seconds. Each reply arrives in OnTestCallback, which completes a TaskCompletionSource the
 * loop shares. Sign-out runs as PrepareSignOutAsync followed by HandleSignOutAsync; they reset and
 * then set the app's ConnectedSignal and end on LoginPage. Most other callbacks do nothing when
 * there is no MainPageVm.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Navigation;
using NLog;
using DorlaTor;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Sdp.Models;
using DorlaTor.Core.Snowplow;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.ViewModel;
using DorlaTor.Views;

namespace ServiceCallbacks
{
    /// <summary>
    /// Implements ISvcToUiCallbacks and owns the hub connection plus three stores that are created
    /// once in the constructor and exposed through getters.
    /// </summary>
    internal class SvcToUiCallbackHandler : ISvcToUiCallbacks
    {
        private static readonly NLog.Logger Logger;

        static SvcToUiCallbackHandler()
        {
            Logger = LogManager.GetCurrentClassLogger();
        }

        private ILoginStreamingHub commands;
        /// <summary>
        /// Replaced on every reconnect by ConnectToServiceHub and read by the ping loop, so the
        /// loop always pings the most recent hub.
        /// </summary>
        private ISvcToUiHub svcToUiHub;

        private CallbackRegistry callbackRegistry;

        public CallbackRegistry GetCallbackRegistry()
        {
            return callbackRegistry;
        }

        private void SetCallbackRegistry(CallbackRegistry value)
        {
            callbackRegistry = value;
        }

        private readonly ConnectionStateStore connectionState;

        public ConnectionStateStore GetConnectionState()
        {
            return connectionState;
        }

        /// <summary>Gets the images cache.</summary>
        /// <value>The images cache.</value>
        private readonly ImageCache imagesCache;
        public ImageCache ImagesCache => imagesCache;

        private readonly SessionFlags sessionFlags;

        public SessionFlags GetSessionFlags()
        {
            return sessionFlags;
        }

        /// <summary>Initializes a new instance of the <see cref="SvcToUiCallbackHandler" /> class.</summary>
        public SvcToUiCallbackHandler()
        {
            SetCallbackRegistry(new CallbackRegistry());

            // Hands the registry both connect handlers and the sign-in restart; when each one runs
            // is decided by the registry.
            GetCallbackRegistry().LwVJduUVp4(new Action<object>(OnServiceConnectedAndAllowLogin));
            GetCallbackRegistry().RA9J9m8mDP(new Action<object>(OnServiceConnected));
            GetCallbackRegistry().dgwJC4Natr(new Action(RestartSignInFlow));

            connectionState = new ConnectionStateStore();
            imagesCache = new ImageCache();
            sessionFlags = new SessionFlags();
        }

        /// <summary>
        /// Replaced before each ping and completed by OnTestCallback; because TrySetResult is used,
        /// a late or repeated reply does not throw.
        /// </summary>
        private TaskCompletionSource testCallbackCompletion;

        /// <summary>
        /// Runs both sign-out steps in order, then asks the login page view model, if one exists,
        /// to sign in automatically.
        /// </summary>
        private async void RestartSignInFlow()
        {
            await PrepareSignOutAsync();
            await HandleSignOutAsync(null);

            WpfApplication.GetInstance().GetApp().GetLoginPageVm()?.OnAutoLogin();
        }

        private void OnServiceConnectedAndAllowLogin(object state)
        {
            // Does the normal connect work first and then sets ConnectedSignal, the same signal
            // that PrepareSignOutAsync resets and HandleSignOutAsync sets again.
            OnServiceConnected(state);
            WpfApplication.GetInstance().GetApp().ConnectedSignal.Set();
        }

        private void OnServiceConnected(object state)
        {
            // A fresh connect starts with zero failed retries.
            ConnectToServiceHub(0);

            GetSessionFlags().pckVvZMRYJ(0);

            // If the app value or its SnowplowReport is null, the ?? falls back to true, so
            // reporting is on by default.
            bool snowplowEnabled = (bool)(WpfApplication.GetInstance().GetApp().mBDlLrnVho()?.SnowplowReport ?? true);
            Logger.Info($"Snowplow enabled : {snowplowEnabled}");
            if (snowplowEnabled)
            {
                SnowplowReporter.StartReporting();
            }
        }

        private void ConnectToServiceHub(int failedRetries = 0)
        {
            try
            {
                // Opens a new hub when there is none yet, when the client reports the current one
                // as disconnected, or when at least five retries in a row have failed; that last
                // case rebuilds the hub even if it still looks connected.
                if (svcToUiHub == null || GrpcClient.IsDisconnected<ISvcToUiHub, ISvcToUiCallbacks>(svcToUiHub) || failedRetries >= 5)
                {
                    Logger.Info($"Connecting to {nameof(ISvcToUiHub)}. Failed retries = {failedRetries}");
                    svcToUiHub = GrpcClient.ConnectHub<ISvcToUiHub, ISvcToUiCallbacks>(this);
                    // The SetCallback task is not awaited, so connecting goes on right away and a
                    // later failure is only logged.
                    svcToUiHub.SetCallback().ContinueWith(t =>
                    {
                        if (t.Exception != null)
                        {
                            Logger.Error(t.Exception, "SvcToUiHub has no access to the Windows service.");
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // A connect error is logged at Info level and the method still starts the monitor
                // below.
                Logger.Info($"{nameof(ISvcToUiHub)}: hub connection failed", ex);
            }

            // The monitor starts whether or not the connect succeeded, so a failed connect is
            // retried through the monitor's catch block.
            Task.Run(() => WaitUntilServiceIsDisconnected(failedRetries));
        }

        private async Task WaitUntilServiceIsDisconnected(int failedRetries = 0)
        {
            try
            {
                // The loop can only end through an exception: every two seconds it sends
                // TestCallback and waits up to two seconds for OnTestCallback to complete the
                // shared task.
                while (true)
                {
                    await Task.Delay(2000);
                    testCallbackCompletion = new TaskCompletionSource();
                    svcToUiHub.TestCallback();
                    await Retries.WaitForResultOrTimeout(testCallbackCompletion.Task, TimeSpan.FromSeconds(2));
                    // A successful round trip clears the counter, so a hub that recovers is not
                    // rebuilt later because of old failures.
                    failedRetries = 0;
                }
            }
            catch (Exception ex)
            {
                // The hub is reconnected only if the service is reachable at this moment; if it is
                // not, the exception ends monitoring here.
                if (await GetCallbackRegistry().IsServiceReachableRightNow())
                {
                    Logger.Info($"{nameof(ISvcToUiHub)}: hub was disconnected with service alive, reconnecting...",
                        ex);

                    // The count passed on grows by one per failure in a row: after the fifth,
                    // ConnectToServiceHub receives 5 and rebuilds the hub unconditionally.
                    ConnectToServiceHub(failedRetries + 1);
                }
            }
        }

        public void OnTestCallback()
        {
            testCallbackCompletion?.TrySetResult();
        }

        public void StopMonitoringAndExit()
        {
            // Runs in a fixed order: the registry call first, then the service monitor is told to
            // stop over gRPC, then the hub is told the UI is exiting.
            GetCallbackRegistry().cW1JXFRdJI();

            GrpcClient.Invoke<IServiceMonitorSvc, Nil>(s => s.StopMonitoring());

            svcToUiHub.OnUiExit();
        }

        [Obsolete("handle in the service")]
        public void OnSecurityCheckCompleted(bool finished, LogoutNotification logoutNotification)
        {
            // Marks the check as done and stores finished as its result; when it did not finish,
            // the user is logged out, the quick access window is closed and MainPageVm is cleared.
            WpfApplication.GetInstance().GetApp().DpcCheckPerformedForUser = true;
            WpfApplication.GetInstance().GetApp().DpcCheckSucceeded = finished;
            MainPageVm mainPageVm = WpfApplication.GetInstance().GetApp().MainPageVm;
            mainPageVm?.UpdateDpc();
            if (!finished)
            {
                AppController.LogoutAsync(logoutNotification, false);
                mainPageVm?.CloseQuickAccessWindow();
                WpfApplication.GetInstance().GetApp().MainPageVm = null;
            }
        }

        public void OnSignOutStart()
        {
            PrepareSignOutAsync();
        }

        public async Task PrepareSignOutAsync()
        {
            // Calls StartupGuard, reads quick-access mode, tells the view model that sign-out is
            // starting, and shows the onboarding overlay only in quick-access mode. It then resets
            // ConnectedSignal so waiters block until HandleSignOutAsync sets it, and shows the
            // sign-out progress page.
            StartupGuard.Wo3f8BIHNg();

            var isQuickAccess = false;
            MainPageVm mainPageModel = WpfApplication.GetInstance().GetApp().MainPageVm;
            if (mainPageModel != null)
            {
                // IsQuickAccess is read before OnSignOutStart runs on the view model.
                isQuickAccess = mainPageModel.IsQuickAccess;
                mainPageModel.OnSignOutStart();
            }

            if (isQuickAccess)
            {
                await ShowSignOutOverlay();
            }

            WpfApplication.GetInstance().GetApp().ConnectedSignal.Reset();
            await NavigateToSignOutProgress();
        }

        public void OnSignOut(LogoutNotification notification)
        {
            HandleSignOutAsync(notification);
        }

        public async Task HandleSignOutAsync(LogoutNotification notification)
        {
            // Steps run in order: the view model signs out, MainPageVm and WebApi.AppConfig are
            // cleared, false goes to J0WVHdKNrY, ConnectedSignal is set and the login page is
            // shown. An exception skips every step after the failing one, including setting the
            // signal, and is only logged.
            try
            {
                MainPageVm mainPageVm = WpfApplication.GetInstance().GetApp().MainPageVm;
                if (mainPageVm != null)
                {
                    await mainPageVm.OnSignOut();
                }

                WpfApplication.GetInstance().GetApp().MainPageVm = null;
                WebApi.AppConfig = null;

                GetSessionFlags().J0WVHdKNrY(false);

                WpfApplication.GetInstance().GetApp().ConnectedSignal.Set();
                Logger.Info("SignOut completed, LoginAllowed event set");

                await NavigateToLogin();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Unexpected exception in OnSignout.");
            }

            async ServiceTask NavigateToLogin()
            {
                // If LoginPage is already showing, its view model gets the notification; otherwise
                // the app navigates to LoginPage. The page parameters carry the notification with
                // PerformAutoLogin false, or are null when there is no notification.
                if (WpfApplication.GetInstance().GetNavigationService().Content is LoginPage loginPage)
                {
                    ((LoginPageVm)loginPage.DataContext).OnSignOut(notification);
                }
                else
                {
                    NavigationService navigationService = WpfApplication.GetInstance().GetNavigationService();
                    WorkspaceSelectionPageParams pageParams = notification != null
                        ? new WorkspaceSelectionPageParams
                        {
                            Notification = notification,
                            PerformAutoLogin = false
                        }
                        : null;
                    PageNavigator.NavigateTo<LoginPage>(navigationService, pageParams);
                }
            }
        }

        public void OnSdpChannelClosedUnexpectedly(ConnectivityState state)
        {
            // A null state, or a loss while internet was available that was not a quick Wi-Fi
            // drop, is reported as an unexpected close. Anything else is treated as a network
            // loss. Nothing is done when no MainPageVm exists.
            var mainPageVm = WpfApplication.GetInstance().GetApp()?.MainPageVm;
            if (mainPageVm == null)
            {
                return;
            }

            // Because && binds tighter than ||, this reads as a null state, or internet access
            // without a quick Wi-Fi drop. A state that had internet and had a quick drop goes to
            // the network-loss branch below.
            if (state == null || state.HadInternetAccess() && !state.QuickWifiDropHappened)
            {
                mainPageVm.ShowUnexpectedlyClosedError();

                return;
            }

            // Marks the page as offline; OnNetworkConnectivityChanged is what sets
            // IsInternetAccessible back to true.
            mainPageVm.SdpClosedByAirplaneMode = state.WasAirplaneModeOn;
            mainPageVm.IsInternetAccessible = false;
        }

        public void OnAppConfigReceived(SdpAppConfig appConfig)
        {
            Logger.Trace("OnAppConfigReceived(..)");
            // The config is stored globally before any view model is touched, so it is set even
            // when no MainPageVm exists.
            WebApi.AppConfig = appConfig;

            if (WpfApplication.GetInstance().GetApp().MainPageVm != null)
            {
                // Copies the pre-shared key to the page and then lets the page compare the config
                // for a needed upgrade.
                WpfApplication.GetInstance().GetApp().MainPageVm.PreSharedKey =
                    appConfig.TrueAlwaysOnConfirmationPresharedKey;
            }

            WpfApplication.GetInstance().GetApp().MainPageVm?.CheckIfUpgradeRequiredAndShowNotification(appConfig);
        }

        public void OnCanChangeNetworksChanged(bool b)
        {
            WpfApplication.GetInstance().GetApp()?.MainPageVm?.SetCanChangeNetworks(b);
        }

        public void OnSdpServiceConnectionUpdate(
            ServiceConnectionState sdpServiceConnectionState,
            bool HadInternetAccess,
            bool airplaneMode)
        {
            if (sdpServiceConnectionState.State == ServiceConnectionState.Codes.CONNECTED)
            {
                // CONNECTED handling is queued on the UI dispatcher and runs later, so the app is
                // checked again inside the delegate.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (WpfApplication.GetInstance().GetApp() == null)
                    {
                        return;
                    }

                    // An empty string is stored when the gateway region or its name is missing.
                    WpfApplication.GetInstance().GetApp().GatewayLocation =
                        sdpServiceConnectionState.ServiceConnection.GatewayRegion?.Name ?? "";
                    WpfApplication.GetInstance().GetApp().GatewayIp =
                        sdpServiceConnectionState.ServiceConnection.GatewayPublicIp;
                    var mainPageVm = WpfApplication.GetInstance().GetApp()?.MainPageVm;
                    if (mainPageVm != null)
                    {
                        mainPageVm.SdpClosedByAirplaneMode = false;
                        mainPageVm.IsInternetAccessible = true;
                        mainPageVm.UpdateGateway();
                    }
                }));
            }

            // A CLOSED state is shown as an error only when internet was available, the close
            // reason is not DORLATOR_DISCONNECT, and it is not an airplane-mode close while
            // airplane mode is on. For example, reason AIRPLANE_MODE with airplaneMode false still
            // shows the error. This check runs on the calling thread, not the dispatcher.
            if (sdpServiceConnectionState.State == ServiceConnectionState.Codes.CLOSED
                && HadInternetAccess
                && sdpServiceConnectionState.CloseReason !=
                ServiceConnectionState.CloseReasons.DORLATOR_DISCONNECT
                && !(sdpServiceConnectionState.CloseReason ==
                     ServiceConnectionState.CloseReasons.AIRPLANE_MODE
                     && airplaneMode))
            {
                WpfApplication.GetInstance().GetApp()?.MainPageVm?.ShowUnexpectedlyClosedError();
            }
        }

        public void OnSdpServiceConnectionError()
        {
            WpfApplication.GetInstance().GetApp()?.MainPageVm?.SetProtocolError();
        }

        public void OnSecurityCheckStatusChanged(SecurityCheckStatus status)
        {
            // Any status counts as a performed check; only STOPPED clears the result to null, and
            // other statuses keep the previous result.
            WpfApplication.GetInstance().GetApp().DpcCheckPerformedForUser = true;
            if (status == SecurityCheckStatus.STOPPED)
            {
                WpfApplication.GetInstance().GetApp().DpcCheckSucceeded = null;
            }

            WpfApplication.GetInstance().GetApp().MainPageVm?.UpdateDpc();
        }

        public void OnSwgEnabledChanged(bool obj)
        {
            WpfApplication.GetInstance().GetApp().yjPlyLVkdP(obj);
        }

        public void OnChannelUpdate(UserState state, string serverId)
        {
            var currentUserSession = WpfApplication.GetInstance().GetApp();
            if (currentUserSession != null)
            {
                currentUserSession.D1CliJieO3(state);
                currentUserSession.OPilHN6Js6(serverId);
            }
        }

        public async void OnNetworkConnectivityChanged(ConnectivityState connectivityState)
        {
            try
            {
                var mainPageVm = WpfApplication.GetInstance().GetApp()?.MainPageVm;

                // Only acts when a page exists and is marked offline, and the new state had
                // internet without a quick drop; a null view model makes the comparison false.
                if (mainPageVm?.IsInternetAccessible == false
                    && connectivityState.HadInternetAccess()
                    && !connectivityState.QuickWifiDropHappened)
                {
                    // this is a debounce. That is, the wifi might go down and return up in 10 seconds
                    var connecting = await mainPageVm.ConnectionStateChanges
                        .Any(static state => state == ConnectionStates.CONNECTED)
                        .Timeout(TimeSpan.FromSeconds(10), Observable.Return(false));

                    // Any yields true on the first CONNECTED; if none arrives within ten seconds,
                    // Timeout yields false. A CONNECTED after three seconds gives true at three
                    // seconds, and none gives false at ten. In both cases the page is switched
                    // back online, and the value is only logged.
                    Logger.Trace(
                        $"OnNetworkConnectivityChanged: Switching the UI back to normal. connecting={connecting}");

                    mainPageVm.IsInternetAccessible = true;
                    mainPageVm.SdpClosedByAirplaneMode = connectivityState.WasAirplaneModeOn;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Unexpected exception in OnNetworkConnectivityChanged");
            }
        }

        public void OnSdpChannelRecoveryBegan()
        {
            var mainPageVm = WpfApplication.GetInstance().GetApp()?.MainPageVm;
            if (mainPageVm is null)
            {
                return;
            }

            // Marks that channel recovery has begun; OnSdpChannelRecoveryEnded clears the flag.
            mainPageVm.IsSdpRestoring = true;
        }

        public void OnSdpChannelRecoveryEnded()
        {
            var mainPageVm = WpfApplication.GetInstance().GetApp()?.MainPageVm;
            if (mainPageVm is null)
            {
                return;
            }

            mainPageVm.IsSdpRestoring = false;
        }

        public void OnNotificationToUser(UserNotification notification)
        {
            if (WpfApplication.GetInstance().GetApp() == null)
            {
                return;
            }

            MainPageVm mainPageVm = WpfApplication.GetInstance().GetApp().MainPageVm;
            if (mainPageVm is null)
            {
                // With no main page, notifications are queued under a lock on the shared list;
                // otherwise each one is shown directly.
                lock (WpfApplication.GetInstance().GetApp().UserNotifications)
                {
                    WpfApplication.GetInstance().GetApp().UserNotifications.Add(notification);
                }
            }
            else
            {
                mainPageVm.ShowUserNotification(notification);
            }
        }

        public void OnTrustedNetworkConnectionChanged(bool isTrustedNetworkConnected)
        {
            // Pushes the trusted-network flag to the session and to whichever of the login and
            // main view models exist.
            var currentUserSession = WpfApplication.GetInstance().GetApp();
            if (currentUserSession != null)
            {
                currentUserSession.XNmRl9nr7u(isTrustedNetworkConnected);

                if (currentUserSession.GetLoginPageVm() != null)
                {
                    currentUserSession.GetLoginPageVm().TrustedNetworkEnabledAndConnected = isTrustedNetworkConnected;
                }

                if (currentUserSession.MainPageVm != null)
                {
                    currentUserSession.MainPageVm.TrustedNetworkEnabledAndConnected = isTrustedNetworkConnected;
                }
            }
        }

        internal static async ServiceTask NavigateToSignOutProgress()
        {
            // Shows LoginPage in sign-out progress mode; the body has no await, so navigation is
            // done before the method returns.
            PageNavigator.NavigateTo<LoginPage>(WpfApplication.GetInstance().GetNavigationService(),
                new WorkspaceSelectionPageParams { ShowSignoutProgress = true });
        }

        internal static async ServiceTask ShowSignOutOverlay()
        {
            // Shows the onboarding overlay with true; PrepareSignOutAsync calls this only in
            // quick-access mode.
            AppController.ShowOnboarding(true);
        }
    }
}
