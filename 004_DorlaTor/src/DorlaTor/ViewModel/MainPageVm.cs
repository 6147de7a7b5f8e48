/*
 * View model for the signed-in main page. Its constructor copies collaborators out of three
 * dependency managers, builds the location collections and connection-state stream, then calls
 * ReadConfigs and Init and subscribes to language changes. Command properties and the visibility
 * flags (always-on, trusted network, quick-access rows) notify bindings through
 * RaisePropertyChanged; most visibility flags are worked out again on every read from the current
 * user profile. Page selection runs a one-time upgrade check and tells the statistics page whether
 * it is showing. The localized strings are read from Resources on each access.
 */
using AppHostContracts;
using Clock;
using GalaSoft.MvvmLight.Command;
using Info;
using QueueContracts;
using DorlaTor.Contracts;
using DorlaTor.Core.CommonClientCode.ViewModel;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Imaging;
using DorlaTor.Languages;
using DorlaTor.SkinManagement;
using DorlaTor.ViewModel.DependenciesManagers;
using DorlaTor.ViewModel.ExternalModulesWrappers;
using DorlaTor.ViewModel.Wrappers.StaticModulesWrappers;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Windows.Data;
using System.Windows.Input;
using ViewModel.Interfaces.BaseInterfaces;
using ViewModelContracts;
using WpfTopNotification;

namespace DorlaTor.ViewModel
{
    using ProtocolType = global::DorlaTor.Core.Ipc.Model.ProtocolType; // DorlaTor.ProtocolType (the older settings window's) would hide it here

    public partial class MainPageVm : SupportViewModelBase, IMainPageHost, IVpnSvcCallback
    {
        /// <summary>
        /// Static, so every instance writes to the same class logger, which the static constructor
        /// sets once.
        /// </summary>
        private static NLog.Logger Logger;
        /// <summary>
        /// Backing store for GetAppConfig; it holds a factory, so the config is looked up each time
        /// the factory is called rather than once.
        /// </summary>
        private static Func<IAppConfig> AppConfigFactory;
        private UptimeClock timerLabel;
        private bool ovpnInstallOk;
        private ProtocolType[] protocolsSupportingSplitTunnel;
        private bool canChangeNetwork;
        private string _automaticNetworkId;
        /// <summary>
        /// Set from the upgrade check's return value; while false, every visit to page index 2 runs
        /// the check again.
        /// </summary>
        private bool _upgradeMsgShownOnceOnSettingsPageOpen = false;
        /// <summary>
        /// Holds LocationVm arrays waiting for an image refresh; _imagesRefreshCts is the token
        /// source created alongside it.
        /// </summary>
        private readonly IQueue<LocationVm[]> _pendingImagesRefresh;
        private readonly CancellationTokenSource _imagesRefreshCts;
        /// <summary>
        /// A BehaviorSubject, so a new subscriber at once receives the latest connection state,
        /// starting with Disconnected.
        /// </summary>
        private readonly BehaviorSubject<VPNConnectionState> stateChanges;
        private readonly IApplicationDispatcherWrapper _applicationDispatcher;
        private IVpnSvc _vpnSvcClient;
        private IApplicationWrapper _application;
        private INavigationServiceWrapper _navigationService;
        private ITrustedNetworkDialogService _trustedNetworkDialogService;
        private IDorlaTorAppWrapper _dorlaTorApp;
        private IAppCommandsWrapper _appCommands;
        private IVpnService _appContext;
        private ISkinManager _skinManager;
        private IAppServices _applicationServices;
        private IImageLoader _imageProvider;
        private IAppContext _applicationInfo;
        private IBrowserWrapper _browser;
        private InternalDependenciesManager _internalDependenciesManager;
        /// <summary>
        /// The two timers come with their own seconds-left counters, _quiteTimerSecLeft and
        /// _LogoutTimerSecLeft.
        /// </summary>
        private System.Timers.Timer _quiteTimer;
        private System.Timers.Timer _LogoutTimer;
        private int _quiteTimerSecLeft;
        private int _LogoutTimerSecLeft;
        private bool isPublicNetworksCollapsed;
        private bool _showSuccessView;
        protected bool canConnect;
        private int selectedPageIndex;
        private RelayCommand homeCommand;
        private RelayCommand networksCommand;
        private RelayCommand supportCommand;
        private RelayCommand statisticsCommand;
        private RelayCommand settingsCommand;
        private RelayCommand logoutCommand;
        private RelayCommand exitCommand;
        private RelayCommand minimizeCommand;
        private RelayCommand hideQuickAccessCommand;
        private RelayCommand closeWindowCommand;
        private RelayCommand closeQuickAccessWindowCommand;
        private RelayCommand<int> closeNotificationWindowCommand;
        private RelayCommand<bool> showQuickAccessNetworksCommand;
        private bool privateNetworksWindowVisible;
        private bool publicNetworksWindowVisible;
        private RelayCommand restartCommand;
        private string activeNetworkName;
        private RelayCommand connectCommand;
        private bool isQuitRequested;
        private CancellationTokenSource restartCheckCts;
        private CancellationTokenSource reconnectBaloonCts;
        private bool isReconnectBalloonShown;
        private RelayCommand connectDisconnectCommand;
        private string _preSharedKey;
        private RelayCommand<int> _cmdConnectionFeedbackStars;
        private int connectionFeedbackStars;
        private bool isAutoConnectEnabled;
        private bool isTrustedNetworkAllowed;
        private string currentNetworkName;
        private bool isNetworkSwitching;
        private bool isAlwaysOnChanged;
        private LocationVm selectedLocation;
        private bool isLocationsLoading;
        private bool isSearchActive;
        private bool _isInternetAccessibleInternal;
        private bool isSubscriptionActive;
        private ObservableCollection<LocationVm> _locationsVm;
        private CollectionViewSource locationsViewSource;
        private ObservableCollection<LocationVm> filteredLocations;
        private ObservableCollection<LocationVm> favoriteLocations;
        private VPNConnectionState _connectionState;
        private string _timeConnected;
        private string _publicIp;
        private bool _isUpgradeSuggested;
        private string _upgradeSuggestion;
        private bool _showSuccessViewState;
        private bool _trustedNetworkEnabledAndConnected;
        private bool _isInfoVisible;
        private RelayCommand _connect;
        private RelayCommand _connectOrUpgrade;
        private ICommand _upgrade;
        private RelayCommand<object> _selectAndConnect;
        private RelayCommand _navigateToLocationPage;
        private RelayCommand _cmdNavigateToSettings;
        private bool _isLoading;
        private string _loadingText;
        private string _originalCode;
        private string _locationsFilterText;
        private ICommand _cmdClearSearchText;
        /// <summary>
        /// Static, so one value is shared by all MainPageVm instances, not one per page.
        /// </summary>
        private static MainPageVm _currentCallbackSubscriber;
        /// <summary>
        /// Stays DateTime.MinValue until first assigned.
        /// </summary>
        private DateTime _lastUpdatePublicIpCall;
        private TopNotification topNotification;
        private RelayCommand dismissNotificationCommand;
        private RelayCommand reconnectCommand;
        private RelayCommand logoutConfirmCommand;
        private RelayCommand quitCommand;
        private RelayCommand _userGuidesCommand;
        private RelayCommand _liveChatCommand;
        private RelayCommand _runTroubleshootingCommand;
        private RelayCommand _restartAgentCommand;

        /// <summary>
        /// Replacing this factory changes the config that OnSelectedPageChanged passes to the
        /// upgrade check.
        /// </summary>
        internal static Func<IAppConfig> GetAppConfig
        {
            // Returns the factory itself; callers invoke it, as OnSelectedPageChanged does with
            // GetAppConfig().
            get => AppConfigFactory;
            set => AppConfigFactory = value;
        }

        static MainPageVm()
        {
            // Runs once per type, before any instance is built, so Logger and the default factory
            // are ready by the time the constructor runs.
            Logger = NLog.LogManager.GetCurrentClassLogger();
            // The lambda reads WebApi.AppConfig when invoked, so it returns whatever the property
            // holds at that moment.
            AppConfigFactory = () => WebApi.AppConfig;
        }

        /// <summary>
        /// The main page of a signed-in user over the networks the service sent; the given network
        /// (or the automatic one) is selected.
        /// </summary>
        public MainPageVm(VpnNetworks vpnNetworks, ExternalDependenciesManager externalDependenciesManager,
            StaticDependenciesManager staticDependenciesManager, InternalDependenciesManager internalDependenciesManager,
            string networkIdToSelect, bool isAutoLocation)
            : base(externalDependenciesManager.Application, internalDependenciesManager)
        {
            // Each dependency is read from its manager once here; if a manager's property is later
            // changed, this instance keeps the old reference.
            _application = externalDependenciesManager.Application;
            _applicationDispatcher = externalDependenciesManager.ApplicationDispatcher;
            _navigationService = externalDependenciesManager.NavigationService;
            _trustedNetworkDialogService = externalDependenciesManager.TrustedNetworkDialogService;
            _dorlaTorApp = staticDependenciesManager.DorlaTorApp;
            _appCommands = staticDependenciesManager.AppCommands;
            _browser = staticDependenciesManager.Browser;
            _internalDependenciesManager = internalDependenciesManager;
            _appContext = internalDependenciesManager.AppContext;
            _skinManager = internalDependenciesManager.SkinManager;
            _applicationServices = internalDependenciesManager.ApplicationServices;
            _imageProvider = internalDependenciesManager.ImageProvider;
            _applicationInfo = internalDependenciesManager.ApplicationInfo;
            _vpnSvcClient = internalDependenciesManager.VpnSvc;

            // The slot and its token source are created in the constructor, before ReadConfigs and
            // Init run.
            _pendingImagesRefresh = new Handoff.OneShotSlot<LocationVm[]>();
            _imagesRefreshCts = new CancellationTokenSource();
            // Initial state is Disconnected, which any subscriber sees before the service reports
            // anything.
            stateChanges = new BehaviorSubject<VPNConnectionState>(VPNConnectionState.Disconnected);
            // The protocols with a tunnel configuration that carries split-tunnelling lists.
            protocolsSupportingSplitTunnel = new[] { ProtocolType.Auto, ProtocolType.WireGuard, ProtocolType.OpenVPN, ProtocolType.OpenVpnOverUdp };
            // The three collections exist before ReadConfigs and Init are called, so these calls
            // find them non-null.
            LastConnectedLocations = new ObservableCollection<LocationVm>();
            QuickAccessLocations = new ObservableCollection<LocationVm>();
            LocationsVm = new ObservableCollection<LocationVm>();

            // Takes the network id to select and the auto-location flag straight from the
            // constructor arguments.
            ReadConfigs(vpnNetworks, networkIdToSelect, isAutoLocation);
            Init();
            // A static event now holds a reference to this instance, keeping it reachable until
            // the handler is removed.
            LanguageManager.LanguageChanged += ChangeLanguage;
        }

        /// <summary>
        /// A connect request on the command line: the protocol the app was started with
        /// (IVpnService.PreferredProtocol) and the network its "/l" launch token names (key: network id,
        /// value: network name), which the caller adds to the list and connects. False without a token.
        /// </summary>
        private bool GetConnectCommandFromArgumentsOrNull(out Location location, out ProtocolType? protocol)
        {
            // Assigned even when no token exists and the method returns false, so the caller still
            // gets the preferred protocol, or null when none is set.
            protocol = _appContext.PreferredProtocol?.Protocol;
            var token = CommandLineParsing.LaunchToken.Parse(Environment.GetCommandLineArgs());
            // A missing token leaves location null; otherwise the token's key becomes the Id and
            // its value the Name.
            location = token == null ? null : new Location { Id = token.GetKey(), Name = token.GetValue() };
            return location != null;
        }

        /// <summary>
        /// Read through _appContext on every access and may be null; the members below use ?. so a
        /// null profile counts as no policy.
        /// </summary>
        private UserProfile CurrentProfile => _appContext.UserProfile;

        /// <summary>
        /// True when either trusted list has at least one entry; a null profile or list gives a
        /// lifted null &gt; 0, which is false.
        /// </summary>
        private bool HasTrustedEnvironmentPolicy =>
            CurrentProfile?.TrustedWiredNetworks?.Count > 0 || CurrentProfile?.TrustedWebServers?.Count > 0;

        public bool IsPublicNetworksCollapsed
        {
            get { return isPublicNetworksCollapsed; }
            set
            {
                // Equal values return early, so bindings get no change notification when nothing
                // changed.
                if (isPublicNetworksCollapsed == value) return;
                isPublicNetworksCollapsed = value;
                RaisePropertyChanged(nameof(IsPublicNetworksCollapsed));
            }
        }

        /// <summary>
        /// Looks SelectedProtocol up in the array built in the constructor, e.g. WireGuard gives
        /// true and any protocol not listed gives false.
        /// </summary>
        private bool SelectedProtocolSupportsSplitTunneling => protocolsSupportingSplitTunnel.Contains(SelectedProtocol);

        public int SelectedPageIndex
        {
            get => selectedPageIndex;
            set
            {
                // The early return means OnSelectedPageChanged runs only on a real change of
                // index, not when the same index is set again.
                if (selectedPageIndex == value) return;
                selectedPageIndex = value;
                // Runs before the change notification, so the upgrade check and the statistics
                // page update happen before bindings see the new index.
                OnSelectedPageChanged();
                RaisePropertyChanged(nameof(SelectedPageIndex));
            }
        }

        public void OnSelectedPageChanged()
        {
            // Only page index 2 triggers the check, and only until it has once returned true.
            if (SelectedPageIndex == 2 && !_upgradeMsgShownOnceOnSettingsPageOpen)
            {
                _upgradeMsgShownOnceOnSettingsPageOpen = CheckIfUpgradeRequiredAndShowNotification(GetAppConfig());
            }
            // Passes true only while index 4 is selected and false for every other index; nothing
            // happens when StatisticsPageVm is null.
            _appContext.StatisticsPageVm?.SetPageSelected(SelectedPageIndex == 4);
        }

        public RelayCommand HomeCommand
        {
            get => homeCommand;
            set
            {
                // Equals handles null on either side, so setting null over null raises nothing.
                if (Equals(homeCommand, value))
                    return;
                homeCommand = value;
                RaisePropertyChanged(nameof(HomeCommand));
            }
        }

        public RelayCommand NetworksCommand
        {
            get => networksCommand;
            set
            {
                if (Equals(networksCommand, value))
                    return;
                networksCommand = value;
                RaisePropertyChanged(nameof(NetworksCommand));
            }
        }

        public RelayCommand SupportCommand
        {
            get => supportCommand;
            set
            {
                if (Equals(supportCommand, value))
                    return;
                supportCommand = value;
                RaisePropertyChanged(nameof(SupportCommand));
            }
        }

        public RelayCommand StatisticsCommand
        {
            get => statisticsCommand;
            set
            {
                if (Equals(statisticsCommand, value))
                    return;
                statisticsCommand = value;
                RaisePropertyChanged(nameof(StatisticsCommand));
            }
        }

        public RelayCommand SettingsCommand
        {
            get => settingsCommand;
            set
            {
                if (Equals(settingsCommand, value))
                    return;
                settingsCommand = value;
                RaisePropertyChanged(nameof(SettingsCommand));
            }
        }

        public RelayCommand LogoutCommand
        {
            get => logoutCommand;
            set
            {
                if (Equals(logoutCommand, value))
                    return;
                logoutCommand = value;
                RaisePropertyChanged(nameof(LogoutCommand));
            }
        }

        // The same command under the name the older top bar (Views/TopBarControl) reads.
        public RelayCommand SignOutCommand => LogoutCommand;

        public RelayCommand ExitCommand
        {
            get => exitCommand;
            set
            {
                if (Equals(exitCommand, value))
                    return;
                exitCommand = value;
                RaisePropertyChanged(nameof(ExitCommand));
            }
        }

        public RelayCommand MinimizeCommand
        {
            get => minimizeCommand;
            set
            {
                if (Equals(minimizeCommand, value))
                    return;
                minimizeCommand = value;
                RaisePropertyChanged(nameof(MinimizeCommand));
            }
        }

        public RelayCommand HideQuickAccessCommand
        {
            get => hideQuickAccessCommand;
            set
            {
                if (Equals(hideQuickAccessCommand, value))
                    return;
                hideQuickAccessCommand = value;
                RaisePropertyChanged(nameof(HideQuickAccessCommand));
            }
        }

        public RelayCommand CloseWindowCommand
        {
            get => closeWindowCommand;
            set
            {
                if (Equals(closeWindowCommand, value))
                    return;
                closeWindowCommand = value;
                RaisePropertyChanged(nameof(CloseWindowCommand));
            }
        }

        public RelayCommand CloseQuickAccessWindowCommand
        {
            get => closeQuickAccessWindowCommand;
            set
            {
                if (Equals(closeQuickAccessWindowCommand, value))
                    return;
                closeQuickAccessWindowCommand = value;
                RaisePropertyChanged(nameof(CloseQuickAccessWindowCommand));
            }
        }

        public RelayCommand<int> CloseNotificationWindowCommand
        {
            get => closeNotificationWindowCommand;
            set
            {
                // Compares through the property getter, which returns the same field.
                if (Equals(CloseNotificationWindowCommand, value))
                    return;
                closeNotificationWindowCommand = value;
                RaisePropertyChanged(nameof(CloseNotificationWindowCommand));
            }
        }

        /// <summary>
        /// True when either always-on is enabled or a trusted network is active.
        /// </summary>
        public bool AlwaysOnOrTrustedNetworkVisible => AlwaysOnEnabled || TrustedNetworkEnabledAndConnected;

        /// <summary>
        /// Equality with false is lifted, so a null profile or a null AlwaysOnEnabled gives false
        /// and hides the trusted row; it also needs a trusted wired network or web server.
        /// </summary>
        public bool QuickAccessTrustedNetworkVisible => CurrentProfile?.AlwaysOnEnabled?.Value == false && HasTrustedEnvironmentPolicy;
        
        /// <summary>
        /// On only when the trusted row is shown and a trusted network is currently active.
        /// </summary>
        public bool QuickAccessTrustedNetworkOn => QuickAccessTrustedNetworkVisible && TrustedNetworkEnabledAndConnected;

        /// <summary>
        /// Shows only with always-on explicitly false and a trusted network active, e.g.
        /// AlwaysOnEnabled null gives false even when connected to a trusted network.
        /// </summary>
        public bool TrustedNetworkBadgeVisible => CurrentProfile?.AlwaysOnEnabled?.Value == false && TrustedNetworkEnabledAndConnected;

        /// <summary>
        /// The same string as AlwaysOnText's trusted-network branch.
        /// </summary>
        public string TrustedNetworkBadgeText => Resources.TrustedNetworkIsOn;

        /// <summary>
        /// The trusted-network text wins over the always-on text whenever both could apply.
        /// </summary>
        public string AlwaysOnText => TrustedNetworkEnabledAndConnected
            ? Resources.TrustedNetworkIsOn
            : Resources.AlwaysOnVPN;

        public string SwgStatusText => Resources.SecureInternetAccess;

        public string SwgTooltipText => Resources.HarmonySASEProtecting;

        /// <summary>
        /// Same choice as AlwaysOnText, using the short TrustedNetwork string.
        /// </summary>
        public string AlwaysOnShortText => TrustedNetworkEnabledAndConnected
            ? Resources.TrustedNetwork
            : Resources.AlwaysOnVPN;

        /// <summary>
        /// When the trusted row has its own line, this row always reads always-on; otherwise it
        /// falls back to AlwaysOnShortText.
        /// </summary>
        public string QuickAccessAlwaysOnText => QuickAccessTrustedNetworkVisible 
            ? Resources.AlwaysOnVPN
            : AlwaysOnShortText;

        /// <summary>
        /// True only when the trusted row is hidden and either always-on or a trusted network is
        /// active, so the two quick-access rows are never both on.
        /// </summary>
        public bool QuickAccessAlwaysOnOn => !QuickAccessTrustedNetworkVisible && AlwaysOnOrTrustedNetworkVisible;

        /// <summary>
        /// Each getter reads Resources at the time of the call; nothing is cached here.
        /// </summary>
        public string MainWindow_Home => Resources.MainWindow_Home;
        public string MainWindow_Networks => Resources.MainWindow_Networks;
        public string MainWindow_Support => Resources.MainWindow_Support;
        public string MainWindow_Statistics => Resources.MainWindow_Statistics;
        public string MainWindow_Settings => Resources.MainWindow_Settings;
        public string MainWindow_Quit => Resources.MainWindow_Quit;
        public string VPNState_ConnectedTo => Resources.VPNState_ConnectedTo;
        public string VPNState_DisconnectingFrom => Resources.VPNState_DisconnectingFrom;
        public string VPNState_Disconnected => Resources.VPNState_Disconnected;
        public string VPNState_ConnectingTo => Resources.VPNState_ConnectingTo;
        public string VPNState_ReconnectingTo => Resources.VPNState_ReconnectingTo;
        public string Confirmation_Quit => Resources.Confirmation_Quit;
        public string Confirmation_SignOut => Resources.Confirmation_SignOut;
        public string Confirmation_Uninstall => Resources.Confirmation_Uninstall;
        public string Confirmation_HeaderText => Resources.Confirmation_HeaderText;
        public string Confirmation_EnterCode => Resources.Confirmation_EnterCode;
        public string Confirmation_IncorrectCode => Resources.Confirmation_IncorrectCode;
        public string Confirmation_Cancel => Resources.Confirmation_Cancel;
        public string Settings => Resources.Settings;
        public string Support => Resources.Support;

        public RelayCommand<bool> ShowQuickAccessNetworksCommand
        {
            get => showQuickAccessNetworksCommand;
            set
            {
                // Like CloseNotificationWindowCommand, compares through the getter rather than the
                // field.
                if (Equals(ShowQuickAccessNetworksCommand, value))
                    return;
                showQuickAccessNetworksCommand = value;
                RaisePropertyChanged(nameof(ShowQuickAccessNetworksCommand));
            }
        }

        public bool PrivateNetworksWindowVisible
        {
            get => privateNetworksWindowVisible;
            set
            {
                // Equal values return early, avoiding a redundant PropertyChanged for the window's
                // binding.
                if (privateNetworksWindowVisible == value)
                    return;
                privateNetworksWindowVisible = value;
                RaisePropertyChanged(nameof(PrivateNetworksWindowVisible));
            }
        }
        
        public bool PublicNetworksWindowVisible
        {
            get => publicNetworksWindowVisible;
            set
            {
                if (publicNetworksWindowVisible == value)
                    return;
                publicNetworksWindowVisible = value;
                RaisePropertyChanged(nameof(PublicNetworksWindowVisible));
            }
        }

        /// <summary>
        /// Visible unless the profile explicitly sets HiddenResetAgentButton to true; a null
        /// profile or a null value gives true.
        /// </summary>
        public bool IsResetButtonVisible => CurrentProfile?.HiddenResetAgentButton != null ? !(bool)CurrentProfile?.HiddenResetAgentButton : true;

        /// <summary>
        /// Both must hold: the reset button is not hidden and IsRestartAvailable is true.
        /// </summary>
        public bool IsRestartAvailableAndResetVisible => IsResetButtonVisible && IsRestartAvailable;

        /// <summary>
        /// The trusted-network tooltip takes precedence, matching AlwaysOnText.
        /// </summary>
        public string AlwaysOnTooltipText => TrustedNetworkEnabledAndConnected
            ? Resources.ConnectedToTrustedNetwork
            : Resources.CannotDisconnectAlwaysOn; 

        /// <summary>
        /// Like the strings above, each is looked up on every read.
        /// </summary>
        public string MainPage_Settings => Resources.MainPage_Settings;
        public string MainPage_SignOut => Resources.MainPage_SignOut;
        public string MainPage_Quit => Resources.MainPage_Quit;
        public string HomeScreen_SplitTunnelingEnabled => Resources.HomeScreen_SplitTunnelingEnabled;
        public string HomeScreen_PrivateDnsEnabled => Resources.HomeScreen_PrivateDnsEnabled;
        public string HomeScreen_DnsFilteringEnabled => Resources.HomeScreen_DnsFilteringEnabled;
        public string HomeScreen_ChangeNetwork => Resources.HomeScreen_ChangeNetwork;
        public string UcConnStatus_TimeConnected => Resources.UcConnStatus_TimeConnected;
        public string UcConnStatus_GatewayLocation => Resources.UcConnStatus_GatewayLocation;
        public string UcConnStatus_PublicIp => Resources.UcConnStatus_PublicIp;
        public string UcConnStatus_InternalIp => Resources.UcConnStatus_InternalIp;
        public string QuickAccess_ConnectionStatus_Disconnecting => Resources.QuickAccess_ConnectionStatus_Disconnecting;
        public string QuickAccess_ConnectionStatus_Connecting => Resources.QuickAccess_ConnectionStatus_Connecting;
        public string QuickAccess_ConnectionStatus_Reconnecting => Resources.QuickAccess_ConnectionStatus_Reconnecting;
        public string QuickAccess_ConnectDisconnect_Disconnect => Resources.QuickAccess_ConnectDisconnect_Disconnect;
        public string QuickAccess_ConnectDisconnect_Connect => Resources.QuickAccess_ConnectDisconnect_Connect;
        public string QuickAccess_ConnectDisconnect_Cancel => Resources.QuickAccess_ConnectDisconnect_Cancel;
        public string QuickAccess_Network => Resources.QuickAccess_Network;
        public string QuickAccess_Connected => Resources.QuickAccess_Connected;
        public string QuickAccess_PublicIp => Resources.QuickAccess_PublicIp;
        public string QuickAccess_TimeConnected => Resources.QuickAccess_TimeConnected;
        public string ConnectionButtonConnect => Resources.ConnectionButtonConnect;
        public string ConnectionButtonDisconnect => Resources.ConnectionButtonDisconnect;
        public string ConnectionStatusConnecting => Resources.ConnectionStatusConnecting;
        public string ConnectionStatusDisconnecting => Resources.ConnectionStatusDisconnecting;
        /// <summary>
        /// The resource key differs from the property name: it reads Resources.Reconnecting.
        /// </summary>
        public string ConnectionStatusReconnecting => Resources.Reconnecting;
        public string NetworkFlag_SplitTunneling => Resources.NetworkFlag_SplitTunneling;
        public string NetworkFlag_PrivateDnsEnabled => Resources.NetworkFlag_PrivateDnsEnabled;
        public string NetworkFlag_DnsFilteringEnabled => Resources.NetworkFlag_DnsFilteringEnabled;
        public string QuickAccess_SecureInternetAccess => Resources.QuickAccess_SecureInternetAccess;
        public string QuickAccess_DevicePostureCheck => Resources.QuickAccess_DevicePostureCheck;
        public string QuickAccess_SplitTunneling => Resources.QuickAccess_SplitTunneling;
        public string QuickAccess_DnsFiltering => Resources.QuickAccess_DnsFiltering;
        /// <summary>
        /// Reads the shared TrustedNetwork string, the same one AlwaysOnShortText uses.
        /// </summary>
        public string QuickAccess_TrustedNetwork => Resources.TrustedNetwork;
        public string QuickAccess_PrivateNetworks => Resources.QuickAccess_PrivateNetworks;
        public string QuickAccess_SharedNetworks => Resources.QuickAccess_SharedNetworks;
        public string QuickAccess_DisconnectedMessage => Resources.QuickAccess_DisconnectedMessage;
        public string QuickAccess_ResetAgent => Resources.QuickAccess_ResetAgent;
        /// <summary>
        /// The title comes from the QuickAccessGroup key, not a QuickAccess_Title key.
        /// </summary>
        public string QuickAccess_Title => Resources.QuickAccessGroup;
        public string QuickAccess_Status_Healthy => Resources.QuickAccess_Status_Healthy;
        public string QuickAccess_Status_AtRisk => Resources.QuickAccess_Status_AtRisk;
        public string QuickAccess_Status_Inactive => Resources.QuickAccess_Status_Inactive;
        public string QuickAccess_Status_On => Resources.QuickAccess_Status_On;
        public string QuickAccess_Status_Off => Resources.QuickAccess_Status_Off;
        public string QuickAccess_Status_Title => Resources.QuickAccess_Status_Title;
        /// <summary>
        /// The last two strings of the always-on reconnect messages; like the rest, they are read
        /// from Resources on each access.
        /// </summary>
        public string CtAlwaysOnReconnecting_Disconnected => Resources.CtAlwaysOnReconnecting_Disconnected;
        public string CtAlwaysOnReconnecting_AlwaysOnEnabled => Resources.CtAlwaysOnReconnecting_AlwaysOnEnabled;
    }
}
