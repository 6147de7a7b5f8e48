/*
 * Connects the WPF client UI to the background service over an IPC pipe. It builds typed service
 * proxies over one shared call invoker and registers itself as the receiver of service-to-UI
 * callbacks. It then pushes what those callbacks carry into the app object and its page view
 * models. The IPC client's connect, reconnect and disconnect events drive its lifecycle: connect
 * and reconnect re-register the callback hub and refresh profile, feature flags, Swg state and
 * trusted-network state. A disconnect runs the same sign-out teardown as SSO re-login and then
 * starts auto-login, with a one-slot semaphore keeping those paths from overlapping. Power events
 * are forwarded to the service, and Shutdown releases the pipe, the invoker and the power
 * subscription.
 */
using NLog;
using Zenrora.CrossSolution.Logging;
using DorlaTor;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.FeatureFlags;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Model.Wifi;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Native.Power;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Sdp.Models;
using DorlaTor.Core.SupportTools;
using DorlaTor.Core.Security;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Languages;
using DorlaTor.ViewModel;
using DorlaTor.Views;
using DorlaTor.Contracts;
using DorlaTor.Imaging;
using Microsoft.Extensions.DependencyInjection;
using AppHostContracts;
using App.Shell;
using CompletionSignals;
using DownloadQueue;
using ImageCaching;
using ImageLoading2;
using NavigationExtensions;
using TrayIcon;
using UserProfileSync;
using WindowDiagnostics;
using PowerBroadcastType = DorlaTor.Helpers.PowerEventCode;
using ConnectivityLevel = Windows.Networking.Connectivity.NetworkConnectivityLevel;
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace ClientUi
{
    using PowerNotifications = DorlaTor.Helpers.PowerNotifications; // the service's PowerNotifications namespace would hide the class here
    using ImageLoader = ImageLoading2.ImageLoader; // the service hub's loader, not the static helper of ImageLoading
    /// <summary>
    /// Implements both the callback contract the service calls into (ISvcToUiCallbacks) and the
    /// app-facing surface (IAppServices), so one instance is both the sink for pushed notifications
    /// and the source of service proxies for the UI.
    /// </summary>
    internal class ServiceUiClient : ISvcToUiCallbacks, IAppServices
    {
        /// <summary>
        /// Assigned once in the static constructor, so it exists before any instance handler can
        /// log.
        /// </summary>
        private static readonly Logger logger;

        /// <summary>
        /// A count of one makes this an await-friendly mutex; the reconnect, disconnect and SSO
        /// re-login handlers each hold it, so callback re-registration and sign-out teardown run
        /// one at a time even when connection events arrive back to back.
        /// </summary>
        private readonly SemaphoreSlim _sign_out_sync = new SemaphoreSlim(1);

        /// <summary>
        /// Created in the constructor and disposed in Shutdown together with the invoker built on
        /// it.
        /// </summary>
        private IpcClient _ipcClient;

        /// <summary>
        /// Every proxy in this class, including the ones created lazily later, is built over this
        /// one invoker, and it also delivers incoming ISvcToUiCallbacks calls to this instance once
        /// InitIService subscribes it.
        /// </summary>
        private ClientCallInvoker _clientCallInvoker;

        /// <summary>
        /// Created on the first successful connect and then reused; SetCallback is still sent on
        /// every connect and reconnect.
        /// </summary>
        private ISvcToUiHub _hub;

        private Task m_connectivityRestoreTask;

        /// <summary>
        /// Source for the pending "recovery finished" delay; OnSdpChannelRecoveryBegan cancels it
        /// so a recovery that restarts within the delay keeps the restoring state on.
        /// </summary>
        private CancellationTokenSource m_connectivityRestoreCancellationToken;

        /// <summary>
        /// Token copied out of the source so the delayed task checks the token of its own recovery
        /// end, not whatever source the field holds by then.
        /// </summary>
        private CancellationToken m_connRestoreToken;

        /// <summary>
        /// Guards only the cancel in OnSdpChannelRecoveryBegan.
        /// </summary>
        private object _lock;

        /// <summary>
        /// Created on first use in GetAgentPublicIp rather than in the constructor.
        /// </summary>
        private IPublicIpSvc _publicIpSvc;

        /// <summary>
        /// Created in the constructor, unlike the other lazily built proxies here.
        /// </summary>
        private IWifiScannerSvc _accessPointsSvc;

        /// <summary>
        /// Shared by all five config getters; whichever runs first while it is null creates it.
        /// </summary>
        private IConfigSvc _configSvc;

        /// <summary>
        /// Created lazily by whichever of StartLogCollection or CancelLogCollection runs first.
        /// </summary>
        private ILogsCollectionSvc _logsCollectionSvc;

        /// <summary>
        /// String SID of the Windows account running the UI, read once; it is null when the token
        /// carries no user SID, and it selects this user's config in the service.
        /// </summary>
        private string _userSid;

        /// <summary>
        /// Raised from OnLogsCollectionStatus with the status string the service pushes.
        /// </summary>
        public event IAppServices.LogsCollectionStatusHandler UpdateLogsCollectionStatus;

        /// <summary>
        /// Raised from OnLogsCollectionCompleted with the service's result arguments.
        /// </summary>
        public event IAppServices.LogsCollectionCompletedHandler LogsCollectionCompletedStatus;

        /// <summary>
        /// Raised only after OnAppConfigReceived accepts an incoming config.
        /// </summary>
        public event Action<IAppConfig> AppConfigChanged;

        /// <summary>
        /// Loader built over a throttled downloader.
        /// </summary>
        private readonly IImageLoader _imageProvider;

        public IImageLoader ImageProvider => _imageProvider;

        private readonly ImageCache _imagesCache;

        public ImageCache ImagesCache => _imagesCache;

        /// <summary>
        /// Built in the constructor over the shared invoker; the setter allows replacing it.
        /// </summary>
        public UserProfileSyncClient UserProfileAppService { get; set; }

        private readonly LogsCleaner _logsCleaner;

        public LogsCleaner LogsCleaner => _logsCleaner;

        public IIpcClient IpcClient => _ipcClient;

        public IClientCallInvoker IpcCallInvoker => _clientCallInvoker;

        /// <summary>
        /// This and the next three proxies are created once in the constructor and never replaced.
        /// </summary>
        public IServiceConfigSvc ServiceConfigSvc { get; }

        public IVpnSvc VpnSvc { get; }

        public ILoginSvc LoginSvc { get; }

        public SvcClientFactory SvcClientFactory { get; }

        static ServiceUiClient()
        {
            logger = LogManager.GetCurrentClassLogger();
        }

        /// <summary>
        /// Wires everything except the connection itself: attaches the IPC event handlers, builds
        /// the fixed proxies over one invoker, hooks OS power events and starts the log cleaner;
        /// vpnService is used only by the profile sync client.
        /// </summary>
        public ServiceUiClient(IVpnService vpnService)
        {
            _lock = new object();
            // User is null for tokens without a user SID, hence the null-conditional and a
            // possibly null _userSid.
            _userSid = WindowsIdentity.GetCurrent().User?.Value;
            _ipcClient = new IpcClient(DorlaTorProcess.MainPipeName, appendClientProcessId: true, new ProcessVerifierWrapper());
            // Handlers are attached before any connect can happen, so the first OnConnected is
            // seen.
            IpcClient.OnConnected += OnIpcClientOnConnected;
            IpcClient.OnDisconnected += OnIpcClientOnDisconnected;
            IpcClient.OnReconnected += OnIpcClientOnReconnected;
            _clientCallInvoker = new ClientCallInvoker(_ipcClient);
            // The factory shares the invoker, so its proxies and the ad-hoc factories in later
            // methods all go through the same pipe.
            SvcClientFactory = new SvcClientFactory(_clientCallInvoker);
            UserProfileAppService = new UserProfileSyncClient(_clientCallInvoker, vpnService);
            ServiceConfigSvc = SvcClientFactory.Create<IServiceConfigSvc>();
            VpnSvc = SvcClientFactory.Create<IVpnSvc>();
            LoginSvc = SvcClientFactory.Create<ILoginSvc>();
            _accessPointsSvc = SvcClientFactory.Create<IWifiScannerSvc>();
            // Delegate.Combine appends this handler to any already on the static OnPowerEvent
            // instead of replacing them; Shutdown calls Unsubscribe.
            PowerNotifications.OnPowerEvent = (PowerNotifications.PowerEventHandler)Delegate.Combine(PowerNotifications.OnPowerEvent, new PowerNotifications.PowerEventHandler(NotifyPowerChangedEventHandler));
            PowerNotifications.Subscribe();
            // WpfApplication connects once it has attached its own connection handlers.
            _imageProvider = new ImageLoader(new ThrottledDownloader());
            _imagesCache = new ImageCache();
            // The pattern holds two wildcard names joined by '|', so both kinds of log files are
            // covered by one cleaner.
            _logsCleaner = new LogsCleaner("app_*.log|service_*.log");
            LogsCleaner.Start();
        }

        /// <summary>
        /// Turns OS power broadcasts into service calls. On suspend it reports modern standby start
        /// with the current UTC time. On either resume code it refreshes the main page's restoring
        /// state and sends NotifyDisplayStatusChange with the argument 1u. Any other code is only
        /// logged. The service calls are started, not awaited.
        /// </summary>
        private void NotifyPowerChangedEventHandler(PowerBroadcastType powerStatus, nint eventParam)
        {
            logger.Info($"Power notification received: type={powerStatus}, setting={eventParam}");
            switch (powerStatus)
            {
                case PowerBroadcastType.Suspend:
                    IpcCallInvoker.ExecuteCallAsync(typeof(IPowerNotifications), "NotifyModernStandByStarted", DateTime.UtcNow);
                    break;
                case PowerBroadcastType.ResumeSuspend:
                case PowerBroadcastType.ResumeAutomatic:
                    // The chain is null-conditional because a resume can arrive before the app or
                    // its main page exists.
                    WpfApplication.GetInstance()?.GetApp()?.MainPageVm?.OnSdpOrGrpcRestoringChanged();
                    IpcCallInvoker.ExecuteCallAsync(typeof(IPowerNotifications), "NotifyDisplayStatusChange", 1u);
                    break;
            }
        }

        /// <summary>
        /// Re-registers the callback hub while holding _sign_out_sync, so a reconnect that follows
        /// a disconnect waits for that teardown to finish first.
        /// </summary>
        private async void OnIpcClientOnReconnected(object sender, EventArgs e)
        {
            await _sign_out_sync.WaitAsync();
            try
            {
                InitSvcToUiCallback();
            }
            finally
            {
                _sign_out_sync.Release();
            }
        }

        /// <summary>
        /// Treats a lost pipe as a sign-out: runs the sign-out start steps, then the full teardown
        /// with no notification, then asks the login page to auto-login (skipped when LoginPageVm
        /// is null); the semaphore keeps this from overlapping reconnect or SSO re-login.
        /// </summary>
        private async void OnIpcClientOnDisconnected(object sender, EventArgs e)
        {
            await _sign_out_sync.WaitAsync();
            try
            {
                await OnSignOutStartInternal();
                await OnSignOutInternal(null);
                WpfApplication.GetInstance().GetApp().LoginPageVm?.OnAutoLogin();
            }
            finally
            {
                _sign_out_sync.Release();
            }
        }

        /// <summary>
        /// Under a monitor lock it re-registers callbacks, sets ConnectedSignal for code waiting on
        /// the first connection, then starts the language sync; InitCallback catches its own
        /// exceptions, so the returned task is left unobserved here.
        /// </summary>
        private void OnIpcClientOnConnected(object sender, EventArgs e)
        {
            lock (this)
            {
                InitSvcToUiCallback();
                WpfApplication.GetInstance().GetApp().ConnectedSignal.Set();
                InitCallback();
            }
        }

        /// <summary>
        /// Reads the user's saved SelectedLanguage for _userSid (a null config yields null, leaving
        /// the choice to LanguageManager), turns it into the effective language code and writes it
        /// back to the service; any failure, including the config read, is logged as a warning and
        /// swallowed.
        /// </summary>
        private async Task InitCallback()
        {
            try
            {
                logger.Trace("Starting OverrideLanguageFromUiLangAsync.");
                string language = LanguageManager.GetEffectiveLanguageCode(GetUserConfig(_userSid).Result?.SelectedLanguage);
                ChangeLanguageRequest request = new ChangeLanguageRequest
                {
                    Sid = _userSid,
                    Language = language
                };
                await UpdateUserLanguageConfigAsync(request);
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to apply ui.lang override: " + ex.Message);
            }
        }

        /// <summary>
        /// Hub registration comes first so the service can push callbacks while the refreshes run;
        /// the three local async void helpers each catch their own errors and finish in no fixed
        /// order.
        /// </summary>
        private void InitSvcToUiCallback()
        {
            InitIService();
            UserProfileAppService.RefreshProfileAsync();
            UpdateIsSwgEnabledInTaskbarAsync();
            InitializeIsConnectedToTrustedNetwork();
            UpdateFeatureFlags();
        }

        /// <summary>
        /// A null global config or null FeatureFlags leaves the current flags untouched and is only
        /// logged; a missing feature flag service skips the update silently apart from its own
        /// warning.
        /// </summary>
        private async void UpdateFeatureFlags()
        {
            try
            {
                HashSet<string> featureFlags = (await GetGlobalConfig())?.FeatureFlags;
                if (featureFlags != null)
                {
                    GetFeatureFlagService()?.UpdateFeatureFlags(featureFlags);
                }
                else
                {
                    logger.Info("No feature flags received from service.");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error while updating feature flags");
            }
        }

        /// <summary>
        /// Reads the Swg flag through WpfApplication's app services and replays it through
        /// OnSwgEnabledChanged with only Enabled set, so the taskbar, pages and statistics refresh
        /// the same way as for a pushed change.
        /// </summary>
        private async void UpdateIsSwgEnabledInTaskbarAsync()
        {
            try
            {
                bool isSwgEnabled = await WpfApplication.GetInstance().GetAppServices().GetSwgIsEnabled();
                WpfApplication.GetInstance().GetApp().IsSwgEnabled = isSwgEnabled;
                SwgStateAndError swgStateAndError = new SwgStateAndError
                {
                    Enabled = isSwgEnabled
                };
                WpfApplication.GetInstance().GetAppServices().OnSwgEnabledChanged(swgStateAndError);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error while initializing IsSwgEnabled");
            }
        }

        /// <summary>
        /// Replays the current trusted-network state through the same handler the service calls for
        /// changes.
        /// </summary>
        private async void InitializeIsConnectedToTrustedNetwork()
        {
            try
            {
                bool isConnected = await GetIsConnectedToTrustedNetwork();
                OnTrustedNetworkConnectionChanged(isConnected);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error while initializing IsConnectedToTrustedNetwork");
            }
        }

        /// <summary>
        /// The null check keeps the hub and the subscription from being created again on every
        /// reconnect, and Unsubscribe before Subscribe leaves this instance registered once;
        /// failures are logged as warnings and swallowed so the connect handlers carry on.
        /// </summary>
        private void InitIService()
        {
            try
            {
                if (_hub == null)
                {
                    logger.Info("Connecting to ISvcToUiHub.");
                    _hub = new SvcClientFactory(_clientCallInvoker).Create<ISvcToUiHub>();
                    _clientCallInvoker.Unsubscribe(typeof(ISvcToUiCallbacks), this);
                    _clientCallInvoker.Subscribe(typeof(ISvcToUiCallbacks), this);
                }
                _hub.SetCallback();
            }
            catch (Exception ex)
            {
                logger.Warn<Exception>("ISvcToUiHub: hub connection failed", ex);
            }
        }

        /// <summary>
        /// Quitting through IAppServices always unregisters the UI from the service before
        /// releasing the pipe.
        /// </summary>
        void IAppServices.OnQuit()
        {
            Shutdown(true);
        }

        /// <summary>
        /// Release all the resources of IpcClient and ClientCallInvoker
        /// </summary>
        public void Shutdown(bool unregisterClientAppUiFromSvc = true)
        {
            LogsCleaner.Stop();
            // OnUiExit travels over the pipe, so it must be sent before the pipe is disposed
            // below; passing false skips it.
            if (unregisterClientAppUiFromSvc)
            {
                _hub?.OnUiExit();
            }
            _ipcClient.Dispose();
            _clientCallInvoker.Dispose();
            PowerNotifications.Unsubscribe();
        }

        /// <summary>
        /// Service-pushed entry point; starts the async sequence and returns at its first await,
        /// without taking _sign_out_sync.
        /// </summary>
        public void OnSignOutStart()
        {
            OnSignOutStartInternal();
        }

        /// <summary>
        /// Restores the default tray icon, reads IsQuickAccess before letting the main page start
        /// its own sign-out, and in quick-access mode runs ShutdownAppAsync before still navigating
        /// to the login page with progress shown; ConnectedSignal stays reset until
        /// OnSignOutInternal or the next connect sets it.
        /// </summary>
        public async Task OnSignOutStartInternal()
        {
            TrayIconHelper.ScheduleDefaultIcon();
            bool isQuickAccess = false;
            MainPageVm mainPageVm = WpfApplication.GetInstance().GetApp().MainPageVm;
            if (mainPageVm != null)
            {
                isQuickAccess = mainPageVm.IsQuickAccess;
                mainPageVm.OnSignOutStart();
            }
            if (isQuickAccess)
            {
                await ShutdownAppAsync();
            }
            WpfApplication.GetInstance().GetApp().ConnectedSignal.Reset();
            await NavigateToLoginPageAsync();
        }

        /// <summary>
        /// The proxy is created on first call and reused afterwards.
        /// </summary>
        public async Task<GeoIpResult> GetAgentPublicIp()
        {
            if (_publicIpSvc == null)
            {
                _publicIpSvc = new SvcClientFactory(_clientCallInvoker).Create<IPublicIpSvc>();
            }
            return await _publicIpSvc.GetPublicIp();
        }

        public async Task<List<WifiAccessPoint>> GetAvailableAccessPoints()
        {
            return await _accessPointsSvc.GetAccessPointsAsync();
        }

        /// <summary>
        /// Each config getter below follows the same pattern: create the shared IConfigSvc proxy if
        /// needed, then forward a single call.
        /// </summary>
        public async Task<GlobalConfig> GetGlobalConfig()
        {
            if (_configSvc == null)
            {
                _configSvc = new SvcClientFactory(_clientCallInvoker).Create<IConfigSvc>();
            }
            return await _configSvc.GetGlobalConfig();
        }

        /// <summary>
        /// sid may be null when the process token had no user SID; it is passed through unchanged.
        /// </summary>
        public async Task<UserConfig> GetUserConfig(string sid)
        {
            if (_configSvc == null)
            {
                _configSvc = new SvcClientFactory(_clientCallInvoker).Create<IConfigSvc>();
            }
            return await _configSvc.GetUserConfig(sid);
        }

        public async Task<UserConfig> UpdateUserLanguageConfigAsync(ChangeLanguageRequest request)
        {
            if (_configSvc == null)
            {
                _configSvc = new SvcClientFactory(_clientCallInvoker).Create<IConfigSvc>();
            }
            return await _configSvc.UpdateUserLanguageConfigAsync(request);
        }

        public async Task<bool> GetSwgIsEnabled()
        {
            if (_configSvc == null)
            {
                _configSvc = new SvcClientFactory(_clientCallInvoker).Create<IConfigSvc>();
            }
            return await _configSvc.IsSwgEnabled();
        }

        public async Task<bool> GetIsConnectedToTrustedNetwork()
        {
            if (_configSvc == null)
            {
                _configSvc = new SvcClientFactory(_clientCallInvoker).Create<IConfigSvc>();
            }
            return await _configSvc.IsConnectedToTrustedNetwork();
        }

        public async Task<TimeSpan> GetIdleTimeAsync()
        {
            return await LoginSvc.GetIdleTimeAsync();
        }

        /// <summary>
        /// The request and mode are packed into one argument; progress and completion come back
        /// later through OnLogsCollectionStatus and OnLogsCollectionCompleted, which re-raise them
        /// as events.
        /// </summary>
        public void StartLogCollection(CollectLogsRequest request, LogsCollectionMode mode)
        {
            if (_logsCollectionSvc == null)
            {
                _logsCollectionSvc = new SvcClientFactory(_clientCallInvoker).Create<ILogsCollectionSvc>();
            }
            _logsCollectionSvc.CollectLogs(new CollectLogsArgs
            {
                LogsRequest = request,
                LogsMode = mode
            });
        }

        public void CancelLogCollection()
        {
            if (_logsCollectionSvc == null)
            {
                _logsCollectionSvc = new SvcClientFactory(_clientCallInvoker).Create<ILogsCollectionSvc>();
            }
            _logsCollectionSvc.CancelLogsCollection();
        }

        /// <summary>
        /// Service-pushed entry point; like OnSignOutStart it starts the teardown without awaiting
        /// it and without taking _sign_out_sync.
        /// </summary>
        public void OnSignOut(LogoutNotification notification)
        {
            OnSignOutInternal(notification);
        }

        /// <summary>
        /// Lets the main page finish its sign-out, drops the main page and any held
        /// session-expiring notice, clears pending profile sync, sets ConnectedSignal and navigates
        /// to login with the notification, which is null from the disconnect and SSO paths.
        /// Exceptions are logged and swallowed, so callers holding the semaphore reach their
        /// finally.
        /// </summary>
        public async Task OnSignOutInternal(LogoutNotification notification)
        {
            try
            {
                MainPageVm mainPageVm = WpfApplication.GetInstance().GetApp().MainPageVm;
                if (mainPageVm != null)
                {
                    await mainPageVm.OnSignOut();
                }
                // Clearing this routes later notifications to the login page or the pending queue
                // in OnNotificationToUser and OnSessionExpiring.
                WpfApplication.GetInstance().GetApp().MainPageVm = null;
                WpfApplication.GetInstance().GetApp().SessionExpiringNotification = null;
                if (WebApi.AppConfig != null)
                {
                    // Keeps only the six support fields (knowledge base, live chat, phones and
                    // their hide flags); every other field, such as LatestVersion, is dropped,
                    // which matters for the acceptance rule in OnAppConfigReceived.
                    WebApi.AppConfig = new SdpAppConfig
                    {
                        KnowledgeBaseUrl = WebApi.AppConfig.KnowledgeBaseUrl,
                        LiveChatUrl = WebApi.AppConfig.LiveChatUrl,
                        HideLiveChatUrl = WebApi.AppConfig.HideLiveChatUrl,
                        HideKnowledgeBase = WebApi.AppConfig.HideKnowledgeBase,
                        SupportPhones = WebApi.AppConfig.SupportPhones,
                        HideSupportPhones = WebApi.AppConfig.HideSupportPhones
                    };
                }
                UserProfileAppService.IsSyncPending = false;
                // Sets the signal again after the Reset in OnSignOutStartInternal.
                WpfApplication.GetInstance().GetApp().ConnectedSignal.Set();
                logger.Info("SignOut completed, LoginAllowed event set");
                await NavigateToLoginAsync(notification);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Unexpected exception in OnSignout.");
            }
        }

        /// <summary>
        /// If the login page is already showing, its view model gets the notification instead of a
        /// new navigation; otherwise it navigates, passing parameters only when there is a
        /// notification and then with PerformAutoLogin false.
        /// </summary>
        private static async CompletionSignal NavigateToLoginAsync(LogoutNotification notification)
        {
            logger.Info("Sign-out navigating to the login page. " + WindowStateReader.DescribeWindowState());
            if (WpfApplication.GetInstance().GetNavigationService().Content is LoginPage loginPage)
            {
                ((LoginPageVm)loginPage.DataContext).OnSignOut(notification);
                return;
            }
            NavigationServiceExtensions.NavigateTo<LoginPage>(WpfApplication.GetInstance().GetNavigationService(), notification != null ? new WorkspaceSelectionPageParams
            {
                Notification = notification,
                PerformAutoLogin = false
            } : null);
        }

        /// <summary>
        /// Always navigates, with ShowSignoutProgress set, whatever page is current.
        /// </summary>
        internal static async CompletionSignal NavigateToLoginPageAsync()
        {
            logger.Info("Sign-out start navigating to the login page. " + WindowStateReader.DescribeWindowState());
            NavigationServiceExtensions.NavigateTo<LoginPage>(WpfApplication.GetInstance().GetNavigationService(), new WorkspaceSelectionPageParams
            {
                ShowSignoutProgress = true
            });
        }

        /// <summary>
        /// Completes after AppShell.ShowOnboarding(true).
        /// </summary>
        internal static async CompletionSignal ShutdownAppAsync()
        {
            AppShell.ShowOnboarding(true);
        }

        /// <summary>
        /// Marshals to the UI thread and does nothing if there is no application or no login page
        /// view model. Otherwise it runs the same start-and-teardown pair as a pipe disconnect
        /// under _sign_out_sync, then starts auto-login after releasing it and logs the resulting
        /// page state.
        /// </summary>
        public void OnSsoReLoginRequired()
        {
            logger.Info("[SilentSSO] OnSsoReLoginRequired received");
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Func<Task>(async delegate
            {
                try
                {
                    var app = WpfApplication.GetInstance()?.GetApp();
                    if (app?.LoginPageVm == null)
                    {
                        logger.Info("[SilentSSO] Ignoring re-login request - login page VM is not available");
                        return;
                    }
                    await _sign_out_sync.WaitAsync();
                    try
                    {
                        await OnSignOutStartInternal();
                        await OnSignOutInternal(null);
                    }
                    finally
                    {
                        _sign_out_sync.Release();
                    }
                    // Re-reads LoginPageVm from the captured app after teardown, outside the
                    // semaphore.
                    app.LoginPageVm.OnAutoLogin();
                    logger.Info("[SilentSSO] Re-login teardown complete; content=" + (WpfApplication.GetInstance()?.GetNavigationService()?.Content?.GetType().Name ?? "none") + ", mainPageVm=" + (app.MainPageVm != null) + ", " + $"loginPageIndex={app.LoginPageVm.SelectedPageIndex}");
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Unexpected exception in OnSsoReLoginRequired");
                }
            }));
        }

        /// <summary>
        /// Returns null both when the provider or service is missing and when resolving throws, so
        /// each caller has to null-check.
        /// </summary>
        private IFeatureFlagService GetFeatureFlagService()
        {
            try
            {
                var featureFlagService = WpfApplication.GetServiceProvider()?.GetService<IFeatureFlagService>();
                if (featureFlagService == null)
                {
                    logger.Warn("FeatureFlagService is not available");
                }
                return featureFlagService;
            }
            catch
            {
                logger.Warn("Failed to get FeatureFlagService");
                return null;
            }
        }

        /// <summary>
        /// Each flag handler copies the pushed value unchanged onto one feature flag service
        /// property and does nothing when the service cannot be resolved.
        /// </summary>
        public void OnUserGuideSupportFlagChanged(bool isEnabled)
        {
            var featureFlagService = GetFeatureFlagService();
            if (featureFlagService != null)
            {
                featureFlagService.HideUserGuideSupport = isEnabled;
            }
        }

        public void OnLiveChatSupportFlagChanged(bool isEnabled)
        {
            var featureFlagService = GetFeatureFlagService();
            if (featureFlagService != null)
            {
                featureFlagService.HideLiveChatSupport = isEnabled;
            }
        }

        public void OnPhoneNumbersSupportFlagChanged(bool isEnabled)
        {
            var featureFlagService = GetFeatureFlagService();
            if (featureFlagService != null)
            {
                featureFlagService.HidePhoneNumberSupport = isEnabled;
            }
        }

        public void OnStatisticsPageFlagChanged(bool isEnabled)
        {
            var featureFlagService = GetFeatureFlagService();
            if (featureFlagService != null)
            {
                featureFlagService.StatisticsPageEnabled = isEnabled;
            }
        }

        /// <summary>
        /// ReconfigExistingLoggers makes loggers already created, including this class's static
        /// one, use the new minimum; failures are logged and swallowed.
        /// </summary>
        public void OnLogLevelChanged(string severity)
        {
            try
            {
                NLogSettingsApplier.SetMinimumLevel(LogManager.Configuration, severity);
                LogManager.ReconfigExistingLoggers();
                logger.Info("Log level changed to {Severity}", severity);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to apply hot-reloaded log level");
            }
        }

        /// <summary>
        /// Re-raises the service's completion to UI subscribers; with none attached it is dropped.
        /// </summary>
        public void OnLogsCollectionCompleted(LogsCollectionCompletedArgs args)
        {
            this.LogsCollectionCompletedStatus?.Invoke(args);
        }

        public void OnLogsCollectionStatus(string args)
        {
            this.UpdateLogsCollectionStatus?.Invoke(args);
        }

        /// <summary>
        /// Rejects an incoming config only when the held one has a LiveChatUrl and the new one has
        /// no LatestVersion. For example, after sign-out trims AppConfig to its support fields, a
        /// pushed config with a null LatestVersion is ignored, while one carrying LatestVersion
        /// replaces it. When no held config has a LiveChatUrl, any config is accepted.
        /// </summary>
        public void OnAppConfigReceived(SdpAppConfig config)
        {
            logger.Trace("OnAppConfigReceived(..)");
            if (WebApi.AppConfig?.LiveChatUrl != null && config?.LatestVersion == null)
            {
                return;
            }
            WebApi.AppConfig = config;
            this.AppConfigChanged?.Invoke(config);
            if (WpfApplication.GetInstance().GetApp().MainPageVm != null)
            {
                // The main page gets its preshared key from every accepted config before the
                // upgrade check runs.
                WpfApplication.GetInstance().GetApp().MainPageVm.PreSharedKey = config.TrueAlwaysOnConfirmationPresharedKey;
            }
            WpfApplication.GetInstance().GetApp().MainPageVm?.CheckIfUpgradeRequiredAndShowNotification(config);
        }

        /// <summary>
        /// Picks idle or session-expired text and runs the back-navigation command on the UI thread
        /// with the notification as its parameter; Dispatcher.Invoke blocks the caller until the
        /// command has run.
        /// </summary>
        public void AutoLogoutAct(bool isIdleLogout = false)
        {
            LogoutNotification logoutNotification;
            if (isIdleLogout)
            {
                logoutNotification = new LogoutNotification
                {
                    Title = Resources.IdleSignoutTitle,
                    Message = Resources.IdleSignoutMessage
                };
            }
            else
            {
                logoutNotification = new LogoutNotification
                {
                    Title = Resources.Login_SessionExpired_Title,
                    Message = Resources.Login_SessionExpired_Text,
                    ShowSupportLink = false,
                    IsSessionExpired = true
                };
            }
            System.Windows.Application.Current.Dispatcher.Invoke(delegate
            {
                AppShell.GetChildNavigateBackCommand()
                    .Execute(logoutNotification);
            });
        }

        public void OnCanChangeNetworksChanged(bool canChangeNetworks)
        {
            WpfApplication.GetInstance().GetApp()?.MainPageVm?.SetCanChangeNetworks(canChangeNetworks);
        }

        /// <summary>
        /// On ConnectionOpened it copies the gateway region name and country code (empty when the
        /// region is missing) and IP into the app on the UI thread, then clears the page's airplane
        /// and offline flags. A ConnectionClosed while restoring shows the unexpected-close error,
        /// on the calling thread, unless the reason is privilege-compromised or user-requested.
        /// </summary>
        public void OnSdpServiceConnectionUpdate(OnSdpServiceConnectionUpdateArgs args)
        {
            // Deconstructs the args into the connection state and whether a recovery is in
            // progress.
            var (sdpServiceConnectionState, isSdpRestoring) = args;
            if (sdpServiceConnectionState.State == ServiceConnectionState.Codes.ConnectionOpened)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke((System.Action)delegate
                {
                    // Checked inside the dispatched delegate because the app may be gone by the
                    // time it runs.
                    if (WpfApplication.GetInstance().GetApp() == null)
                    {
                        return;
                    }
                    if (sdpServiceConnectionState.ServiceConnection == null)
                    {
                        logger.Warn("SDP Opened update without ServiceConnection; ignoring");
                    }
                    else
                    {
                        WpfApplication.GetInstance().GetApp().GatewayLocation = sdpServiceConnectionState.ServiceConnection.GatewayRegion?.Name ?? "";
                        WpfApplication.GetInstance().GetApp().GatewayCountryCode = sdpServiceConnectionState.ServiceConnection.GatewayRegion?.CountryCode ?? "";
                        WpfApplication.GetInstance().GetApp().GatewayIp = sdpServiceConnectionState.ServiceConnection.GatewayPublicIp;
                        var mainPageVm = WpfApplication.GetInstance().GetApp()?.MainPageVm;
                        if (mainPageVm != null)
                        {
                            mainPageVm.SdpClosedByAirplaneMode = false;
                            mainPageVm.IsInternetAccessibleInternal = true;
                            mainPageVm.UpdateGateway();
                        }
                    }
                });
            }
            if (sdpServiceConnectionState.State == ServiceConnectionState.Codes.ConnectionClosed && isSdpRestoring && sdpServiceConnectionState.CloseReason != ServiceConnectionState.CloseReasons.ConnectionPrivilegeCompromised && sdpServiceConnectionState.CloseReason != ServiceConnectionState.CloseReasons.UserRequested)
            {
                WpfApplication.GetInstance().GetApp()?.MainPageVm?.ShowUnexpectedlyClosedError();
            }
        }

        public void OnSdpServiceConnectionError()
        {
            WpfApplication.GetInstance().GetApp()?.MainPageVm?.SetProtocolError();
        }

        /// <summary>
        /// Marks the check as performed whatever the outcome, then maps Passed to true, Failed to
        /// false, Canceled to null and keeps the previous value for any other status, before
        /// refreshing the main and statistics pages.
        /// </summary>
        public void OnSecurityCheckStatusChanged(SecurityCheckStatus args)
        {
            WpfApplication.GetInstance().GetApp().DpcCheckPerformedForUser = true;
            WpfApplication.GetInstance().GetApp().DpcCheckSucceeded = args switch
            {
                SecurityCheckStatus.Passed => true,
                SecurityCheckStatus.Failed => false,
                SecurityCheckStatus.Canceled => null,
                _ => WpfApplication.GetInstance().GetApp().DpcCheckSucceeded,
            };
            WpfApplication.GetInstance().GetApp().MainPageVm?.UpdateDpc();
            WpfApplication.GetInstance().GetApp().StatisticsPageVm?.NotifyRefreshRequired();
        }

        public void OnNetworkIdentityChanged()
        {
            WpfApplication.GetInstance().GetApp().StatisticsPageVm?.NotifyNetworkIdentityChanged();
        }

        /// <summary>
        /// When the persisted environment cannot be reloaded, the UI keeps its current one and only
        /// a warning is logged.
        /// </summary>
        public void OnEnvironmentChanged()
        {
            if (ConfigurationManager.TryReloadEnvironmentFromDisk())
            {
                logger.Info("Environment change notified; UI reading " + ConfigurationManager.CurrentEnvironment);
            }
            else
            {
                logger.Warn("Environment change notified but the persisted value was unusable; UI stays on " + ConfigurationManager.CurrentEnvironment);
            }
        }

        /// <summary>
        /// App and page view models are updated on the calling thread, while the taskbar icon is
        /// updated asynchronously through the dispatcher.
        /// </summary>
        public void OnSwgEnabledChanged(SwgStateAndError swgStateAndError)
        {
            WpfApplication.GetInstance().GetApp().IsSwgEnabled = swgStateAndError.Enabled;
            WpfApplication.GetInstance().GetApp().IsAutoConnectEnabled = swgStateAndError.IsError;
            WpfApplication.GetInstance().GetApp().MainPageVm?.Update_SWG();
            WpfApplication.GetInstance()?.GetApp()?.LoginPageVm?.Update_SWG();
            System.Windows.Application.Current.Dispatcher.BeginInvoke((System.Action)delegate
            {
                TaskbarIconVm taskbarIconVm = WpfApplication.GetInstance()?.GetTaskbarIconVm();
                if (taskbarIconVm != null)
                {
                    taskbarIconVm.IsSwgEnabled = swgStateAndError.Enabled;
                }
            });
            WpfApplication.GetInstance()?.GetApp()?.StatisticsPageVm?.NotifyStateChanged();
        }

        public void OnChannelUpdate(OnChannelUpdateArgs args)
        {
            // Deconstructs the pushed channel state; nothing is stored when the app does not exist
            // yet.
            var (userState, mfaMode) = args;
            if (WpfApplication.GetInstance().GetApp() != null)
            {
                WpfApplication.GetInstance().GetApp().UserState = userState;
                WpfApplication.GetInstance().GetApp().PlanId = mfaMode;
            }
        }

        /// <summary>
        /// If the page marks the internet unreachable and the new state had access, it waits up to
        /// 10 s for the VPN state stream to report Connecting, then marks it reachable and carries
        /// over airplane mode. If reachable and the level is None or airplane mode is on, it marks
        /// it unreachable. The airplane flag is updated in every case.
        /// </summary>
        public async void OnNetworkConnectivityChanged(ConnectivityState connectivityState)
        {
            try
            {
                var mainPageVm = WpfApplication.GetInstance()?.GetApp()?.MainPageVm;
                if (mainPageVm != null)
                {
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(new Func<Task>(async delegate
                    {
                        if (!mainPageVm.IsInternetAccessibleInternal && connectivityState.HadInternetAccess())
                        {
                            // Any completes true on the first Connecting; if none arrives within
                            // 10 s, Timeout switches to Return(false), so isConnecting is false
                            // and is only logged, and the UI still switches back.
                            bool isConnecting = await Observable.Timeout(Observable.Any(mainPageVm.ConnectionStateChanges, (VPNConnectionState state) => state == VPNConnectionState.Connecting), TimeSpan.FromSeconds(10.0), Observable.Return(value: false));
                            logger.Trace($"OnNetworkConnectivityChanged: Switching the UI back to normal. connecting={isConnecting}");
                            mainPageVm.IsInternetAccessibleInternal = true;
                            mainPageVm.SdpClosedByAirplaneMode = connectivityState.WasAirplaneModeOn;
                        }
                        else if (mainPageVm.IsInternetAccessibleInternal && (connectivityState.ConnectivityLevel == ConnectivityLevel.None || connectivityState.WasAirplaneModeOn))
                        {
                            mainPageVm.IsInternetAccessibleInternal = false;
                        }
                        mainPageVm.IsAirplaneModeEnabled = connectivityState.WasAirplaneModeOn;
                    }));
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Unexpected exception in OnNetworkConnectivityChanged");
            }
        }

        /// <summary>
        /// Cancelling the pending end delay keeps IsSdpRestoring true when a new recovery begins
        /// within a second of the previous one ending.
        /// </summary>
        public void OnSdpChannelRecoveryBegan()
        {
            lock (_lock)
            {
                this.m_connectivityRestoreCancellationToken?.Cancel();
            }
            MainPageVm mainPageVm = WpfApplication.GetInstance().GetApp()?.MainPageVm;
            if (mainPageVm != null)
            {
                mainPageVm.IsSdpRestoring = true;
            }
        }

        /// <summary>
        /// Debounces the end of recovery: IsSdpRestoring is cleared only after 1000 ms with no new
        /// recovery begin. For example, an end at 0 ms followed by a begin at 400 ms cancels the
        /// token, Task.Delay throws inside the task and the flag stays true. The try/catch here
        /// covers only starting the task.
        /// </summary>
        public void OnSdpChannelRecoveryEnded()
        {
            this.m_connectivityRestoreCancellationToken = new CancellationTokenSource();
            this.m_connRestoreToken = this.m_connectivityRestoreCancellationToken.Token;
            try
            {
                this.m_connectivityRestoreTask = Task.Run(async delegate
                {
                    await Task.Delay(1000, this.m_connRestoreToken);
                    if (!this.m_connRestoreToken.IsCancellationRequested)
                    {
                        MainPageVm mainPageVm = WpfApplication.GetInstance().GetApp()?.MainPageVm;
                        if (mainPageVm != null)
                        {
                            mainPageVm.IsSdpRestoring = false;
                        }
                    }
                }, this.m_connRestoreToken);
            }
            catch (Exception)
            {
                logger.Error("Unexpected exception on OnSdpChannelRecoveryEnded task");
            }
        }

        /// <summary>
        /// Delivers to the main page if present, else the login page, else queues the notification
        /// in the app's list under a lock on that list.
        /// </summary>
        public void OnNotificationToUser(UserNotification notification)
        {
            if (WpfApplication.GetInstance().GetApp() == null)
            {
                return;
            }
            LoginPageVm loginPageVm = WpfApplication.GetInstance().GetApp().LoginPageVm;
            MainPageVm mainPageVm = WpfApplication.GetInstance().GetApp().MainPageVm;
            if (mainPageVm != null)
            {
                mainPageVm.ShowUserNotification(notification);
                return;
            }
            if (loginPageVm != null)
            {
                loginPageVm.ShowUserNotification(notification);
                return;
            }
            lock (WpfApplication.GetInstance().GetApp().UserNotifications)
            {
                WpfApplication.GetInstance().GetApp().UserNotifications.Add(notification);
            }
        }

        /// <summary>
        /// Shows the notice on the main page when one exists; otherwise stores it on the app, then
        /// re-reads MainPageVm so a page created between the two reads still gets the notice, taken
        /// back through TakeSessionExpiringNotice.
        /// </summary>
        public void OnSessionExpiring(SessionExpiringNotification notification)
        {
            IVpnService app = WpfApplication.GetInstance().GetApp();
            if (app == null)
            {
                return;
            }
            MainPageVm mainPageVm = app.MainPageVm;
            if (mainPageVm != null)
            {
                mainPageVm.ShowSessionExpiringNotification(notification);
                return;
            }

            app.SessionExpiringNotification = notification;
            mainPageVm = app.MainPageVm;
            if (mainPageVm != null)
            {
                SessionExpiringNotification replayed = app.TakeSessionExpiringNotice();
                if (replayed != null)
                {
                    mainPageVm.ShowSessionExpiringNotification(replayed);
                }
            }
        }

        /// <summary>
        /// Copies the pushed value to the app and to each page view model that exists, then
        /// refreshes the statistics page; nothing happens before the app exists.
        /// </summary>
        public void OnTrustedNetworkConnectionChanged(bool isConnectedWithStatus)
        {
            if (WpfApplication.GetInstance().GetApp() != null)
            {
                WpfApplication.GetInstance().GetApp().IsSplitTunnelEnabled = isConnectedWithStatus;
                if (WpfApplication.GetInstance().GetApp().LoginPageVm != null)
                {
                    WpfApplication.GetInstance().GetApp().LoginPageVm.TrustedNetworkEnabledAndConnected = isConnectedWithStatus;
                }
                if (WpfApplication.GetInstance().GetApp().MainPageVm != null)
                {
                    WpfApplication.GetInstance().GetApp().MainPageVm.TrustedNetworkEnabledAndConnected = isConnectedWithStatus;
                }
                WpfApplication.GetInstance()?.GetApp()?.StatisticsPageVm?.NotifyStateChanged();
            }
        }

        /// <summary>
        /// Only the settings page receives this toggle, and only while it exists.
        /// </summary>
        public void OnTrustedWifiNetworksEnabled(bool enabled)
        {
            SettingsPageVm settingsPageVm = WpfApplication.GetInstance().GetApp()?.SettingsPageVm;
            if (settingsPageVm != null)
            {
                settingsPageVm.TrustedWifiNetworksToggleEnabled = enabled;
            }
        }

        /// <summary>
        /// Waits up to 10000 ms for the service to be stopped. If it is still not stopped and
        /// waitUntilServicedStart is true, it gives up with a warning; in every other case,
        /// including the default false with the service still running, it tries to start the
        /// service by name.
        /// </summary>
        public void StartServiceIfNeeded(bool waitUntilServicedStart = false)
        {
            string serviceName = DorlaTorProcess.MainServiceName;
            bool serviceStopped = ServiceHelper.WaitServiceStopped(serviceName, 10000);
            logger.Info($"Finished waiting for service to stop: result = {serviceStopped}");
            if (!serviceStopped && waitUntilServicedStart)
            {
                logger.Warn("Can`t proceed with service start because the service is not in stopped state");
            }
            else
            {
                bool serviceStarted = ServiceHelper.StartServiceByName(serviceName);
                logger.Info($"Service start result: {serviceStarted}");
            }
        }

        /// <summary>
        /// With the pipe connected it asks the service to restart over IPC, and a failed call is
        /// only logged with no fallback. Without a connection it runs the service executable with
        /// the "start" argument. All errors are caught, since this is async void.
        /// </summary>
        public async void RestartAgent()
        {
            try
            {
                if (_ipcClient.IsConnected)
                {
                    try
                    {
                        await IpcCallInvoker.ExecuteCallAsync(typeof(IServiceMonitorSvc), "RestartAgent");
                        return;
                    }
                    catch (Exception ex)
                    {
                        logger.Warn(ex, "Failed to call restart");
                        return;
                    }
                }
                logger.Info("RestartAgent: IPC unavailable, launching service start elevated");
                if (!DorlaTorProcess.ServiceExePath.TryExecute(new string[1] { "start" }, out ProcessExecutionDetails _))
                {
                    logger.Error("RestartAgent: elevated service start launch failed");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Unexpected exception in RestartAgent");
            }
        }

        public void BreakPipe()
        {
            // Runs on the thread pool so the caller does not block on the pipe.
            Task.Run(_ipcClient.BreakPipe);
        }

        public void OnAutoWifiSecuritySignInRequired()
        {
            SharedConfig.GetInstance().OnAutoWifiSecuritySignInRequired();
        }

        /// <summary>
        /// Dispatcher.Invoke runs AppShell.Quit on the UI thread and blocks the service callback
        /// until it returns.
        /// </summary>
        public void OnUiExitRequested()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() => AppShell.Quit(false, true, false));
        }

        public delegate void LogsCollectionCompletedHandler(LogsCollectionCompletedArgs statusArgs);

        public delegate void LogsCollectionStatusHandler(string status);
    }
}
