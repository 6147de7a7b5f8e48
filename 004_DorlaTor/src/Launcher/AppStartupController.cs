/*
 * Decides how the client starts and holds the shared state that the startup code and the view
 * models read through IVpnService. The constructor loads the cached user profile and a small
 * launch record from the app-data directory. It marks the first start, keeps the previously
 * launched version in ClientVersion, then saves the current version for the next launch.
 * GetStartPage then uses that comparison, the first-start flag and a registry flag to choose
 * between the welcome and workspace-selection pages. The remaining members are thread-visible
 * flags, view-model slots, connection signals and a session-renewal gate that other components
 * poll.
 */
using NLog;
using DorlaTor;
using DorlaTor.Contracts;
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Storage;
using DorlaTor.Core.Vpn;
using DorlaTor.ViewModel;
using System;
using System.Collections.Generic;
using System.Threading;
using DorlaTor.Core.Sdp.Models;
using AgentStartup;
using DorlaTor.Enums;
using SessionRenewal;
using SettingsCache;
using CommandLineParsing;

namespace Launcher
{
    public class AppStartupController : IVpnService
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Persisted between launches; a freshly constructed record reports a first start because
        /// IsFirstStart defaults to true.
        /// </summary>
        private class AppContextInfo
        {
            public bool IsFirstStart { get; set; } = true;
            public Version PreviousLaunchVersion { get; set; }
        }

        private readonly FileStorage<AppContextInfo> _appContextInfoStorage = FileStorage<AppContextInfo>.ForDirectory(DorlaTorProcess.GetAppDataDirectory());
        /// <summary>
        /// The gate receives a UTC clock and its default maximum age; Reconnect and
        /// TryRefreshSession both go through this one instance.
        /// </summary>
        private readonly SessionRenewalGate _sessionRenewalGate = new SessionRenewalGate(() => DateTime.UtcNow, SessionRenewalGate.DefaultMaxAge);

        private volatile bool _isSwgEnabled = false;

        public bool IsSwgEnabled
        {
            get => _isSwgEnabled;
            set
            {
                if (_isSwgEnabled != value)
                {
                    _isSwgEnabled = value;
                    _log.Info("IsSwgEnabled changed to {0}",_isSwgEnabled);
                }
            }
        }


        private volatile bool _isSplitTunnelEnabled = false;
        private volatile bool _isTunnelActive = false;

        private volatile MainPageVm _mainPageVm;
        private bool _swgEnabledByService;

        public bool DpcCheckPassed { get; set; }
        public bool IsKillSwitchEnabled2 { get; set; }
        public bool DpcCheckPerformedForUser { get; set; }
        public bool? DpcCheckSucceeded { get; set; }
        public bool IsAutoConnectEnabled { get; set; }
        public ConnectionStatus2 PreferredProtocol { get; set; }

        bool IVpnService.DpcCheckPerformedForUser { get; set; }

        /// <summary>
        /// Reads return the public IsSwgEnabled, but writes through the interface go to
        /// _swgEnabledByService, so a service-side set never changes IsSwgEnabled or triggers its
        /// log line.
        /// </summary>
        bool IVpnService.IsSwgEnabled
        {
            get => IsSwgEnabled;
            set => _swgEnabledByService = value;
        }

        public bool IsSwgEnabledByService => _swgEnabledByService;

        bool IVpnService.IsUserSignedIn { get; set; }

        public string GatewayLocation { get; set; }
        string IVpnService.GatewayLocation { get => GatewayLocation; set => GatewayLocation = value; }
        public string GatewayCountryCode { get; set; }
        public string GatewayIp { get; set; }
        string IVpnService.GatewayIp { get => GatewayIp; set => GatewayIp = value; }
        public string PlanId { get; set; }

        /// <summary>
        /// True whenever the current app version differs from the one recorded at the previous
        /// launch, e.g. 3.2 then 4.0. Version.Equals(null) is false, so it is also true when no
        /// previous version was stored.
        /// </summary>
        public bool HasLicense => !WpfApplication.Instance.CurrentAppVersion.Equals(ClientVersion);
        private bool IsWelcomeReadFlagSet()
        {
            try
            {
                // Registry.GetValue returns the empty-string default when the value is missing and
                // null when the key is missing; neither equals "1". A non-string value makes the
                // cast throw, which the catch turns into false.
                var nowelcome = (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\" +
                                                              DorlaTorProcess.ExePath, "nowelcome",string.Empty);
                return "1".Equals(nowelcome);
                
            }
            catch (Exception e)
            {
                _log.Error(e, "Unexpected exception while trying to read nowelcome flag from the registry.");
                return false;
            }
        }

        public Version ClientVersion { get; private set; }
        public Uri GetStartPage()
            {
                // The || short-circuits, so ClientVersion.Major is only read when DpcCheckPassed
                // is false. Example: with no registry flag and a move from 3.x to 4.0, the major
                // version rises, so WelcomePage is returned.
                if (!IsWelcomeReadFlagSet() && (DpcCheckPassed || WpfApplication.Instance.CurrentAppVersion.Major > ClientVersion.Major))
                    {
                    _log.Info("First run of the new major app version. Previous version: {0}, new version {1}", ClientVersion, WpfApplication.Instance.CurrentAppVersion);
                    return new Uri("/Views/WelcomePage.xaml", UriKind.Relative);
                    }

                return new Uri("/Views/WorkspaceSelectionPage.xaml", UriKind.Relative);
            }
            

        public MainPageVm MainPageVm
        {
            get { return _mainPageVm; }
            set
            {
                _mainPageVm = value;
            }
        }

        public LoginPageVm LoginPageVm { get; internal set; }
        public SettingsPageVm SettingsPageVm { get; internal set; }

        public LoginPageVm GetLoginPageVm() => LoginPageVm;
        public void SetLoginPageVm(LoginPageVm loginPageVm) => LoginPageVm = loginPageVm;
        public SettingsPageVm GetSettingsPage() => SettingsPageVm;
        public void SetSettingsPage(SettingsPageVm settingsPageVm) => SettingsPageVm = settingsPageVm;

        // The first-session flag is DpcCheckPassed (set on the very first launch, cleared once onboarding ran).
        public bool GetIsFirstRun() => DpcCheckPassed;
        public void SetIsFirstRun(bool isFirstRun) => DpcCheckPassed = isFirstRun;

        /// <summary>The /background start after a silent install sets IsSwgEnabled (WpfApplication.OnStartup).</summary>
        public bool IsSilentInstall() => IsSwgEnabled;
        public StatisticsPageVm StatisticsPageVm { get; internal set; }

        public UserProfile UserProfile { get; set; }
        public UserProfile CurrentProfile => UserProfile;


        private readonly ManualResetEventSlim _connectedSignal = new ManualResetEventSlim(false);
        private readonly ManualResetEventSlim _disconnectedSignal = new ManualResetEventSlim(false);

        #region Constructor

        public AppStartupController()
        {
            // Order matters here: ClientVersion must capture the stored previous version before it
            // is overwritten with the current one and saved.
            var (savedUser, appContext) = LoadLastContext();
            UserProfile = savedUser;
            if (appContext.IsFirstStart)
            {
                // This is set only on the first launch; the record is flipped to false so that
                // later launches do not repeat it.
                DpcCheckPassed = true;
                appContext.IsFirstStart = false;
            }

            ClientVersion = appContext.PreviousLaunchVersion;
            _log.Trace($"WasUpgraded:{HasLicense} Current: {WpfApplication.Instance.CurrentAppVersion} Previous:{ClientVersion}");
            ((IVpnService)this).DpcCheckPerformedForUser = HasLicense;

            appContext.PreviousLaunchVersion = WpfApplication.Instance.CurrentAppVersion;
            // The record is saved on every construction, so the next launch compares against this
            // run's version.
            _appContextInfoStorage.Save(appContext);
        }

        #endregion Constructor

        public UserState UserState { get; set; }

        public ManualResetEventSlim ConnectedSignal => _connectedSignal;
        public ManualResetEventSlim DisconnectedSignal => _disconnectedSignal;


        /// <summary>
        /// This reflects only whether a main page view model has been attached, not the state of
        /// the tunnel.
        /// </summary>
        public bool IsConnected => MainPageVm != null;

        /// <summary>
        /// Falls back to the enum's default value while no main page view model is set.
        /// </summary>
        public VPNConnectionState ConnectionState => MainPageVm?.ConnectionState ?? default;

        public bool IsTunnelActive
        {
            get => _isTunnelActive;
            set => _isTunnelActive = value;
        }

        public string ServerName => MainPageVm?.PrivateIpAddress;
        public string ServerCountry => MainPageVm?.PublicIp;
        public string ServerCity => MainPageVm?.SelectedConfiguration?.Name;
        public SplitMode? TunnelSplitMode => MainPageVm?.TunnelSplitMode;
        public string AgentVersion => AppStartup.CurrentVersion;

        public bool IsSplitTunnelEnabled
        {
            get => _isSplitTunnelEnabled;
            set => _isSplitTunnelEnabled = value;
        }

        public bool IsKillSwitchEnabled { get; set; }
        public bool IsUserSignedIn { get; set; }

        public List<UserNotification> UserNotifications { get; } = new List<UserNotification>();
        private SessionExpiringNotification _lastSessionExpiringNotification;
        public SessionExpiringNotification SessionExpiringNotification
        {
            // Volatile access keeps a notice published by one thread visible to readers on other
            // threads.
            get => Volatile.Read(in _lastSessionExpiringNotification);
            set => Volatile.Write(ref _lastSessionExpiringNotification, value);
        }

        public SessionExpiringNotification TakeSessionExpiringNotice()
        {
            // Swaps in null atomically, so when two callers race only one receives a given notice.
            return Interlocked.Exchange(ref _lastSessionExpiringNotification, null);
        }

        public void Reconnect()
        {
            // Only records the request in the renewal gate; nothing here reconnects directly.
            _sessionRenewalGate.MarkRequested();
        }

        public bool TryRefreshSession()
        {
            // The gate decides whether this caller may renew; the result is returned without
            // further checks.
            return _sessionRenewalGate.TryClaim();
        }

        public void Disconnect()
        {
            // Blocks until ConnectedSignal is set. After 30 seconds it logs a warning and then
            // keeps waiting with no timeout.
            if (!ConnectedSignal.Wait(30000))
            {
                _log.Warn("Waiting LoginAllowedEvent for more than 30 seconds - suspiciously long ...");
                ConnectedSignal.Wait();
            }
        }

        public void SetLoggedIn(bool isLoggedIn) => ((IVpnService)this).IsUserSignedIn = isLoggedIn;

        // The start after a failed update sets the public IsUserSignedIn (WpfApplication.OnStartup);
        // the interface's IsUserSignedIn is the sign-in state.
        public bool IsUpdateFailed() => IsUserSignedIn;
        public void SetUpdateFailed(bool isUpdateFailed) => IsUserSignedIn = isUpdateFailed;

        private (UserProfile user, AppContextInfo context) LoadLastContext()
        {
            var user = SettingsCacheFile.Load();

            // When the settings cache yields no profile, a default profile is used instead; the
            // launch record is loaded either way.
            return user != null
                ? (user, _appContextInfoStorage.Load())
                : (SettingsCacheFile.CreateDefaultProfile(), _appContextInfoStorage.Load());
        }
    }
}
