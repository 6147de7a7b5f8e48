/*
 * Runs the agent's Windows service lifetime. Start hands the long startup to a background task
 * that builds the dependency-injection container, loads configuration and identity, resolves and
 * wires the network, VPN, SDP channel, self-protection and reporting components, registers IPC
 * handlers and then starts the IPC server. Power, session and UI-process callbacks route into
 * OnSuspend, OnResume, OnSessionChange and BreakClientConnection, which act on the components
 * startup stored in fields. Resume work runs through ResumeAsync, which reconnects SDPv2,
 * reconnects or relaunches the VPN and reopens the SdpChannel, checking its token between steps.
 * Stop2 tears everything down once, with netfilter last, and releases concurrent callers through
 * stopCompleted.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AgentConfiguration;
using AgentEvents.Publishing;
using App.Login;
using App.Sso;
using App.Statistics;
using App.Support;
using AutoLogout;
using ChannelManagement;
using ChinaNetworkMonitoring;
using ConnectionDecision;
using ConnectivityHealth;
using ConnectivityMonitoring;
using DeviceState;
using DnsLeakFix;
using DnsResolution;
using DpcReporting;
using EventReporting3;
using Feature.Toggles;
using HardwareIdentity;
using KillSwitch;
using LanIsolation;
using LanMonitoring;
using Microsoft.Extensions.DependencyInjection;
using Netfilter.Firewall;
using NetfilterRepair;
using NetworkChecks;
using NetworkIdentityMonitoring;
using NetworkIdentityWatch;
using NetworkRouting;
using Newtonsoft.Json;
using NLog;
using OpenVpnConnector;
using Zenrora.SelfProtection;
using PowerNotifications;
using PowerSuspendResume;
using PreLoginAgent;
using ProactiveMonitoring;
using ProfileSync;
using RemoteCommands;
using RuntimeSettingsEvents;
using DorlaTor.Core;
using DorlaTor.Core.EventReporters;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Misc;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Core.Vpn;
using DorlaTor.Device;
using DorlaTor.Agent.Analytics;
using DorlaTor.Service;
using SdpBundles;
using SdpChannelHandling;
using SdpV2Integration;
using SelfProtectionGate;
using ServiceConfiguration;
using ServiceHost;
using ServiceHost.Startup;
using ServiceMonitoring;
using SessionExpiry;
using Sessions.Notifications;
using SmartNameResolutionPolicy;
using SwgStartup;
using TenantInfoManagement;
using TrustedWiredNetworks;
using Tunnel.HostControl;
using UserProfileHost;
using UserSessions;
using VpnConnectionControl;
using VpnHostBridge;
using VpnService;
using WifiIpcService;
using WindowsServiceHost;
using WireGuardTunnel;
using ChannelState = sdpv2.api.constants.ChannelState;

namespace Agent.Host
{
    /// <summary>
    /// Fields are filled in by RunStartupAsync on a pool thread and read by the power, session and
    /// stop callbacks on other threads. Start returns before startup finishes, so these callbacks
    /// can see fields that are still null, and many of their calls use null-conditional access.
    /// </summary>
    public class ServiceHost2
    {
        /// <summary>
        /// Logger.
        /// </summary>
        private static NLog.Logger Logger;

        // Maximum time Stop2 waits for the embedded VpnHost to stop.
        private static readonly TimeSpan VpnHostStopTimeout;

        // Maximum time the VPN teardown may take when the client connection breaks.
        private static readonly TimeSpan VpnTeardownTimeout;

        /// <summary>
        /// Serializes Stop2() and gates the one-time teardown.
        /// </summary>
        private readonly object stopLock;
        /// <summary>
        /// Set to true by the first Stop2 under stopLock and never cleared, so only that caller
        /// runs the teardown.
        /// </summary>
        private bool stopStarted;

        /// <summary>
        /// Signalled once the teardown has run; re-entrant Stop2() calls wait on it for at most 30 seconds.
        /// </summary>
        private readonly ManualResetEventSlim stopCompleted;

        private WifiSvcHandler wifiSvcHandler;
        private OpenVpnClient openVpnClient;
        private WireGuardConnection wireGuardConnection;
        private ServiceMonitor serviceMonitor;
        private LogsCleaner logsCleaner;
        private TrustedWiredNetworkService trustedWiredNetworkService;
        private KillSwitchManager killSwitchManager;
        private LanBlockerController lanBlockerController;
        private DnsLeakFixer dnsLeakFixer;
        /// <summary>
        /// True only when NetfilterRuleManager.Initialize was called on Windows 7 or later and
        /// returned true; Stop2 calls NetfilterRuleManager.Shutdown only in that case.
        /// </summary>
        private bool netfilterInitialized;
        /// <summary>
        /// Built once in RunStartupAsync and disposed at the end of Stop2; the component fields
        /// below are resolved from it.
        /// </summary>
        private Microsoft.Extensions.DependencyInjection.ServiceProvider serviceProvider;
        /// <summary>
        /// Background startup task created in Start; Stop2 waits on it for at most 10 seconds, and
        /// a fault is logged by the continuation attached in Start.
        /// </summary>
        private Task startupTask;
        private readonly SuspendResumeScheduler suspendResumeScheduler;
        private bool simulatedResume; // toggles simulated power events only
        private IVpnServiceHost vpnServiceHost;
        private IUserSessionManager userSessionManager;
        private PreLoginService preLoginService;
        private PowerNotifier powerNotifier;
        private SessionExpiryScheduler sessionExpiryScheduler;
        private AutoLogoutService autoLogoutService;
        private YarkonEventReporter eventReporter;
        private SdpChannel sdpChannel;
        private IChannelManager channelManager;
        private ISelfProtectionService selfProtectionService;
        private AntiTamperGate antiTamperGate;
        private IRemoteCommandChannel remoteCommandChannel;
        private ISdpBundleControl sdpBundleControl;
        private Sessions.Monitoring.ISessionMonitor sessionMonitor;
        private ProactiveMonitorManager proactiveMonitorManager;
        /// <summary>
        /// Cancelled by Stop2, OnSuspend and OnServiceShutdown to end a pending client-connection
        /// wait. WaitClientConnected and RefreshClientCancellation replace it after a client stop,
        /// because a cancelled source cannot be un-cancelled.
        /// </summary>
        private CancellationTokenSource clientConnectionCts;
        private IDeviceContextState deviceContextState;
        private ISessionNotifier sessionNotifier;
        private SessionMonitoring.ISessionMonitor connectionSessionMonitor;
        private SdpChannelCoordinator sdpChannelCoordinator;
        private SwgStartupService swgStartupService;
        private TenantInfoManager tenantInfoManager;
        private UserConfigManager userConfigManager;
        private GlobalConfigManager globalConfigManager;
        private DorlaTor.Core.Configuration.ConfigurationManager configurationManager;
        private IFeatureToggle featureToggle;
        private IIpcServer ipcServer;
        private IServerCallInvoker serverCallInvoker;
        private NetworkRouteCache networkRouteCache;
        private UserProfileManager userProfileManager;
        private IAgentUpdatesSvc agentUpdatesSvc;
        private IWindowsServiceHost windowsServiceHost;
        public static bool IsReady;
        /// <summary>
        /// Started when the type is first initialized, so it measures time since then rather than
        /// since Start.
        /// </summary>
        public static Stopwatch UptimeStopwatch;
        /// <summary>
        /// Created stopped by the static constructor; ResumeAsync starts it on each resume.
        /// </summary>
        public static Stopwatch ResumeStopwatch;
        private ISvcToUiHubEx svcToUiHub;

        /// <summary>
        /// Creates the crash dumps folder in ProgramData if it doesn't exist.
        /// </summary>
        private void CreateCrashDumpsFolder()
        {
            // Any failure, such as missing rights on the data directory, is only logged, so
            // service start continues without the folder.
            try
            {
                string any = DorlaTorProcess.GetAppDataDirectory("CrashDumps");
                if (!System.IO.Directory.Exists(any))
                    System.IO.Directory.CreateDirectory(any);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to create crash dumps folder");
            }
        }

        /// <summary>
        /// Returns true at once. The real startup runs on the thread pool, so a true result says
        /// nothing about whether the components came up.
        /// </summary>
        public bool Start()
        {
            // Captured before any work, so the init start and end events reported later share the
            // same origin time.
            var startUtcTime = DateTime.UtcNow;

            // Create the DMP folder in ProgramData folder if it doesn't exist
            CreateCrashDumpsFolder();

            // Fixes some issues with encoding
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            // Registered before the startup task exists, so the registration is in place for the
            // whole time startup runs.
            ServiceStopCoordinator.RegisterStopWait(Stop2);

            // Task.Run keeps the service start callback short; RunStartupAsync can take long
            // because it awaits channel, self-protection, monitoring and IPC initialization.
            startupTask = Task.Run(() => RunStartupAsync(startUtcTime));
            // OnlyOnFaulted means a normal completion logs nothing, while an unhandled startup
            // exception is logged as fatal instead of going unobserved. Startup stops at the step
            // that threw, and the fields after it stay unset.
            startupTask.ContinueWith(t => Logger.Fatal(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
            return true;
        }

        /// <summary>
        /// The order carries dependencies: configuration is loaded and initialized before identity
        /// and reporting, reporting starts before netfilter, and all call handlers are registered
        /// before the IPC server starts. Many GetRequiredService calls discard their result, so
        /// they only make the container create those components now. GetRequiredService throws for
        /// an unregistered type, which faults the whole startup task.
        /// </summary>
        private async Task RunStartupAsync(DateTime startUtcTime)
        {
            // A configuration exported before a downgrade is restored before anything loads it.
            DowngradeRestore.DowngradeStartupImport.ImportDowngradeExport();

            var services = new ServiceCollection();
            new Startup2().ConfigureServices(services);
            serviceProvider = services.BuildServiceProvider();
            sessionMonitor = serviceProvider.GetRequiredService<Sessions.Monitoring.ISessionMonitor>();
            configurationManager = serviceProvider.GetRequiredService<DorlaTor.Core.Configuration.ConfigurationManager>();
            // Load has to come before Initialize below, which receives the hardware id and the
            // user sid.
            configurationManager.Load();

            // Resolve the interactive user's sid, falling back to the service's own identity.
            var currentUserSid = DorlaTor.Core.Extensions.ProcessExtensions.GetCurrentWinUserSid();
            string userSid;
            // Both null and the NullSid value mean no interactive user; either case sends the code
            // to the process's own identity.
            if (currentUserSid != null && currentUserSid != DorlaTor.Core.Extensions.Win32ProcessExtensions.NullSid)
            {
                userSid = currentUserSid.Value;
                Logger.Info("Resolved interactive session user sid: " + userSid);
            }
            else
            {
                // The using declaration disposes the WindowsIdentity at the end of the else block.
                // identity.User can be null, in which case userSid is null and is passed on as
                // null.
                using var identity = WindowsIdentity.GetCurrent();
                userSid = identity.User?.Value;
                Logger.Info("No interactive user signed in; falling back to session-0 sid: " + userSid);
            }
            // The installation id from HardwareIdentityProvider is passed, together with the sid,
            // into Initialize.
            var hardwareId = serviceProvider.GetRequiredService<HardwareIdentityProvider>().GetInstallationId();
            Logger.Info("Initializing config manager - service start - user sid " + userSid);
            configurationManager.Initialize(hardwareId, userSid);

            // PHASE 1 OF IDENTITY
            Logger.Info("phase[1/3 of identity] - service start - setting environment: " + DorlaTor.Core.ConfigurationManager.CurrentEnvironment);
            configurationManager.Identity.setEnvironment(DorlaTor.Core.ConfigurationManager.CurrentEnvironment);

            // StartReporting comes before the first ReportEvent. The init-start event carries
            // startUtcTime from Start, not the current time.
            eventReporter = serviceProvider.GetRequiredService<YarkonEventReporter>();
            eventReporter.StartReporting();
            eventReporter.ReportEvent(ReportingEventV2.BuildInitStartAgentAppStartEvent(startUtcTime));

            // Reporting the id inputs is best-effort. A failure in GetInstallationIdInputs or in
            // the report only logs a warning.
            try
            {
                var installationIdInputs = serviceProvider.GetRequiredService<HardwareIdentityProvider>().GetInstallationIdInputs();
                eventReporter.ReportEvent(ReportingEventV2.BuildInitInstallationIdInputsStartSingleEvent(DateTime.UtcNow, Environment.MachineName, installationIdInputs));
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to report the installation id inputs event");
            }

            // Driver repair runs first, before NetfilterRuleManager.Initialize is attempted.
            new NetfilterDriverRepairer().Repair();

            if (WinVersions.IsWin7OrHigher)
            {
                // The result is kept so Stop2 shuts netfilter down only when it was initialized;
                // on older Windows the field stays false.
                netfilterInitialized = NetfilterRuleManager.Initialize(eventReporter);
            }

            // Enable autorun (Windows registry)
            Autorun.InitSingleton(Utils.GetUiExePath(), null);
            // InitSingleton has to run before Instance is used. The autorun entry points at the UI
            // executable and is enabled on every service start.
            Autorun.Instance.Enable(true, AutorunReason.ServiceStart);

            networkRouteCache = serviceProvider.GetService<NetworkRouteCache>();
            // GetService returns null instead of throwing when the type is unregistered. The
            // result is unused, so the call only triggers construction.
            serviceProvider.GetService<INetworkChecker>();
            userConfigManager = serviceProvider.GetRequiredService<UserConfigManager>();
            globalConfigManager = serviceProvider.GetRequiredService<GlobalConfigManager>();
            featureToggle = serviceProvider.GetRequiredService<IFeatureToggle>();
            ipcServer = serviceProvider.GetRequiredService<IIpcServer>();
            serviceProvider.GetRequiredService<IDpcInformerSvc>();
            serviceProvider.GetRequiredService<EventReportingService>();
            serviceProvider.GetRequiredService<OsqueryService>();
            serviceProvider.GetRequiredService<SnowplowReporter>();
            sdpChannel = serviceProvider.GetRequiredService<SdpChannel>();
            serviceProvider.GetRequiredService<ConfigSnapshotReporter>();
            channelManager = serviceProvider.GetRequiredService<IChannelManager>();
            // The init-end event uses the same startUtcTime as the start event and is sent once
            // the core reporting and channel services exist.
            eventReporter.ReportEvent(ReportingEventV2.BuildInitStartAgentAppEndEvent(startUtcTime));

            // The channel is paused, and the pause awaited, before self-protection and the
            // remaining components are set up.
            await channelManager.PauseChannelAsync();

            selfProtectionService = serviceProvider.GetRequiredService<ISelfProtectionService>();
            // A false result only logs an error; startup continues without self-protection being
            // ready.
            if (!await selfProtectionService.Initialize())
            {
                Logger.Error("[Service] SelfProtectionService.Initialize() returned false; subsequent Start calls will fail until cphsmon-api is reinitialised");
            }

            antiTamperGate = serviceProvider.GetRequiredService<AntiTamperGate>();
            remoteCommandChannel = serviceProvider.GetRequiredService<IRemoteCommandChannel>();
            userSessionManager = serviceProvider.GetRequiredService<IUserSessionManager>();
            // OnLoginStatusChanged uses remoteCommandChannel, which is resolved on the line before
            // the subscription.
            userSessionManager.LoginStatusChanged += OnLoginStatusChanged;
            sdpBundleControl = serviceProvider.GetRequiredService<ISdpBundleControl>();
            wifiSvcHandler = serviceProvider.GetRequiredService<WifiSvcHandler>();
            serviceProvider.GetRequiredService<LanConnectivityMonitor>();
            killSwitchManager = serviceProvider.GetRequiredService<KillSwitchManager>();
            lanBlockerController = serviceProvider.GetRequiredService<LanBlockerController>();
            dnsLeakFixer = serviceProvider.GetRequiredService<DnsLeakFixer>();
            serviceProvider.GetRequiredService<UserProfileService>();
            serviceProvider.GetRequiredService<SupportBrandingFlagBridge>();
            serviceProvider.GetRequiredService<StatisticsPageFlagBridge>();
            // The connectivity monitor is injected by setter, so the route cache gets it only
            // here, after both objects are resolved.
            serviceProvider.GetRequiredService<NetworkRouteCache>().SetConnectivityMonitor(serviceProvider.GetRequiredService<NetworkConnectivityMonitor>());
            powerNotifier = serviceProvider.GetRequiredService<PowerNotifier>();
            windowsServiceHost = serviceProvider.GetRequiredService<IWindowsServiceHost>();
            powerNotifier.ModernStandByStarted += OnModernStandbyStarted;
            powerNotifier.ModernStandByFinished += OnModernStandbyFinished;
            wireGuardConnection = serviceProvider.GetRequiredService<WireGuardConnection>();
            openVpnClient = serviceProvider.GetRequiredService<OpenVpnClient>();
            var dns = serviceProvider.GetRequiredService<DnsResolver>();
            // The handler runs on every runtime-settings change and applies four steps in order,
            // reading the new args or ServiceSettings.Instance. It captures dns,
            // killSwitchManager, lanBlockerController and openVpnClient, all resolved above. A
            // null kill-switch or LAN-blocker setting counts as disabled through the ?? false.
            serviceProvider.GetRequiredService<ServiceConfigService>().AddRuntimeSettingsChangedHandler((s, args) =>
            {
                // 1. Always sync Name Servers
                dns.SetDnsServers(args.GetNetworkDomainNameResolvers().Select(ip =>
                {
                    // A failed TryParse leaves address null, so an entry that is not an IP literal
                    // becomes a null element in the array passed to SetDnsServers. For example,
                    // one valid entry and one invalid entry give one address and one null.
                    IPAddress.TryParse(ip, out var address);
                    return address;
                }).ToArray());

                // 2. Run Implicit Sync for Network Kill Switch
                killSwitchManager.IsEnabled = ServiceSettings.Instance.IsNetworkKillSwitchEnabled ?? false;

                // 3. Run Implicit Sync for LAN Blocker
                lanBlockerController.SetEnabled(ServiceSettings.Instance.IsLanBlockerEnabled ?? false);

                // 4. Update the OpenVPN config template
                openVpnClient.ConfigTemplate = args.GetOpenVpnConfigTemplate();
            });
            sdpChannelCoordinator = serviceProvider.GetRequiredService<SdpChannelCoordinator>();
            serviceProvider.GetRequiredService<SdpV2EventHandler>();
            serviceProvider.GetRequiredService<ConnectivityHealthMonitor>();
            serviceProvider.GetRequiredService<ConnectionDecisionEvaluator>();
            userProfileManager = serviceProvider.GetRequiredService<UserProfileManager>();
            userProfileManager.SetAntiTamperingGuard(antiTamperGate);
            vpnServiceHost = serviceProvider.GetRequiredService<IVpnServiceHost>();
            // The one resolved reporter instance is passed to the state machine, WireGuard,
            // OpenVPN and the login service, so all four report through the same object.
            var dpcEventReporter = serviceProvider.GetRequiredService<IDpcEventReporter>();
            serviceProvider.GetRequiredService<VpnConnectionStateMachine>().SetProtocolConnector(dpcEventReporter);
            wireGuardConnection.SetStatsReporter(dpcEventReporter);
            openVpnClient.SetConnectionReporter(dpcEventReporter);
            serviceProvider.GetRequiredService<LoginService>().SetActiveUserInfo(dpcEventReporter);
            serviceProvider.GetRequiredService<ChinaNetworkChangeMonitor>();
            serviceProvider.GetRequiredService<NetworkIdentityMonitor>();
            serviceProvider.GetRequiredService<PublicIpMonitor>();
            proactiveMonitorManager = serviceProvider.GetRequiredService<ProactiveMonitorManager>();

            try
            {
                // A failure is logged and startup continues. OnAgentConfigReceived and Stop2 still
                // call into the manager later, each inside its own exception handling.
                await proactiveMonitorManager.InitializeAsync();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to initialize ProactiveMonitorManager");
            }

            preLoginService = serviceProvider.GetRequiredService<PreLoginService>();
            // OnProtocolChanged forwards the profile's protocol to vpnServiceHost, which is
            // resolved above, so the handler is added only after that object exists.
            userProfileManager.AddProtocolChangedHandler(OnProtocolChanged);
            autoLogoutService = serviceProvider.GetRequiredService<AutoLogoutService>();
            sessionExpiryScheduler = serviceProvider.GetRequiredService<SessionExpiryScheduler>();
            // Arm and Disarm are passed as method-group delegates. Stop2 removes them with
            // delegates built from the same instance methods, which C# delegate equality treats as
            // equal.
            autoLogoutService.AddAutoLogoutArmed(sessionExpiryScheduler.Arm);
            autoLogoutService.AddAutoLogoutDisarmed(sessionExpiryScheduler.Disarm);
            agentUpdatesSvc = serviceProvider.GetRequiredService<IAgentUpdatesSvc>();
            deviceContextState = serviceProvider.GetRequiredService<IDeviceContextState>();
            // The device context state object itself is the published event.
            serviceProvider.GetRequiredService<IAgentEventPublisher>().PublishEvent(deviceContextState);

            connectionSessionMonitor = serviceProvider.GetRequiredService<SessionMonitoring.ISessionMonitor>();
            // Connected is subscribed before Refresh, so a Connected event raised during Refresh
            // reaches OnSessionConnected.
            connectionSessionMonitor.Connected += OnSessionConnected;
            connectionSessionMonitor.Refresh();

            var vpnHostClient = serviceProvider.GetRequiredService<VpnHostClient>();
            // Both lambdas capture vpnHostClient and the session monitor. A Faulted severity is
            // pushed straight to the host client, and each Started event pushes the monitor's
            // SessionId.
            connectionSessionMonitor.Faulted += (sender, severity) => vpnHostClient.PushLogSeverity(severity);
            vpnHostClient.AddStarted((sender, args) => vpnHostClient.PushLogSeverity(connectionSessionMonitor.SessionId));

            sessionNotifier = serviceProvider.GetRequiredService<ISessionNotifier>();
            // Agent configuration JSON delivered through the session notifier goes to
            // OnAgentConfigReceived.
            sessionNotifier.AddSessionHandler(OnAgentConfigReceived);

            serviceMonitor = serviceProvider.GetRequiredService<ServiceMonitor>();
            // Cleans files matching service_*.log; Stop2 stops it.
            logsCleaner = new LogsCleaner("service_*.log");
            logsCleaner.Start();
            trustedWiredNetworkService = serviceProvider.GetRequiredService<TrustedWiredNetworkService>();
            trustedWiredNetworkService.LogTrustedNetworkSettings();
            // The trusted-network settings are logged before the standalone initialization runs.
            trustedWiredNetworkService.InitializeStandalone();
            swgStartupService = serviceProvider.GetRequiredService<SwgStartupService>();

            tenantInfoManager = serviceProvider.GetRequiredService<TenantInfoManager>();
            tenantInfoManager.MoveAndEncryptTenantInfoFile();

            serviceProvider.GetRequiredService<SsoConfigStore>().RefreshBootstrapConfig();

            svcToUiHub = serviceProvider.GetRequiredService<ISvcToUiHubEx>();
            // A change of UI process breaks the client connection: the VPN is terminated, and the
            // kill switch, LAN blocking and DNS binding are reset.
            serviceMonitor.UiProcessChanged += OnUiProcessChanged;

            // IPC call handlers
            RegisterCallHandler<ISvcToUiHub>(serviceProvider);
            // Each RegisterCallHandler resolves the implementation registered under an interface
            // type and maps that interface to it. All eight handlers are registered before
            // ipcServer.Start.
            RegisterCallHandler<ILoginSvc>(serviceProvider);
            RegisterCallHandler<IVpnSvc>(serviceProvider);
            RegisterCallHandler<IPublicIpSvc>(serviceProvider);
            RegisterCallHandler<IWifiScannerSvc>(serviceProvider);
            RegisterCallHandler<IConfigSvc>(serviceProvider);
            RegisterCallHandler<ILogsCollectionSvc>(serviceProvider);
            RegisterCallHandler<IStatisticsSvc>(serviceProvider);

            // Stamp the agent version-change install date before the IPC server accepts calls.
            StampVersionInstallDate();

            // Kept for Stop2, which broadcasts the stop callback through it.
            serverCallInvoker = serviceProvider.GetRequiredService<IServerCallInvoker>();

            // Started only after every handler is registered and the install date is stamped.
            ipcServer.Start();

            // A failed first bind of the main pipe is logged as fatal but not rethrown, so
            // auto-update and helper start below still run without IPC.
            try { await ipcServer.InitializationTask; }
            catch (Exception ex) { Logger.Fatal(ex, "[IPC_SERVER_STARTUP_FAILED] Pipe '{Pipe}' first-instance bind failed; agent continues with IPC unavailable.", DorlaTorProcess.MainPipeName); }

            // Auto update
            bool shouldAgentUpdateOnBoot = VersionHelper.ShouldAgentUpdateOnBoot(Utils.GetCurrentAppVersion);
            // Updating on boot needs both the version check and zero recorded failures. For
            // example, a failed count of 2 turns it off.
            if (shouldAgentUpdateOnBoot)
            {
                var failedCount = await agentUpdatesSvc.GetFailedUpdatesCount();
                shouldAgentUpdateOnBoot = failedCount == 0;
            }

            if (shouldAgentUpdateOnBoot)
            {
                // Blocks the startup task until ExecuteUpdater completes.
                agentUpdatesSvc.ExecuteUpdater(false).GetAwaiter().GetResult();
            }

            // A false result only logs a warning.
            if (!ServiceHelper.AllowServiceRightsForEveryone(DorlaTorProcess.MainServiceName,
                                                  ServiceAPIHelper.ServiceAccessRights.SERVICE_START))
            {
                Logger.Warn("Failed to adjust start rights for service");
            }

            try
            {
                // Starting the helper is the last step. An exception is logged, and startup then
                // ends normally.
                var helperStarted = ServiceHelper.StartServiceByName(DorlaTorProcess.HelperServiceName);
                Logger.Info($"Helper service start result: {helperStarted}. HelperServiceName: {DorlaTorProcess.HelperServiceName}");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to start helper service.");
            }
        }

        /// <summary>
        /// An async void event handler. The try/catch keeps an exception from escaping, because an
        /// exception thrown out of async void cannot be observed by the caller. Only LoggedOut
        /// leads to work, which awaits ConnectAsync on the remote command channel.
        /// </summary>
        private async void OnLoginStatusChanged(LoginState status)
        {
            try
            {
                if (status.Status == LoginStatus.LoggedOut)
                {
                    Logger.Info("[Service] User logged out - uninitialize dpcManager");
                    await remoteCommandChannel.ConnectAsync();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[Service] Error while handling LoginStatusChanged event");
            }
        }

        /// <summary>
        /// Modern standby reuses the same OnSuspend and OnResume paths that OnPowerEvent2 uses for
        /// classic sleep.
        /// </summary>
        private void OnModernStandbyStarted()
        {
            Logger.Info("ModernStandby started");
            OnSuspend();
        }

        private void OnModernStandbyFinished()
        {
            Logger.Info("ModernStandby finished");
            OnResume();
        }

        private void OnClientConnectionTimeout(object sender, EventArgs e)
        {
            Logger.Warn("STUBBED OUT CLIENT CONNECTION TIMEOUT");
        }

        /// <summary>
        /// Always passes false, so the logged reason is switch.
        /// </summary>
        private void OnUiProcessChanged(object sender, EventArgs e)
        {
            BreakClientConnection(false);
        }

        /// <summary>
        /// Disconnects every VPN connection and reverts our routing changes.
        /// </summary>
        private void BreakClientConnection(bool timedOut)
        {
            // timedOut only selects the word used in the log and in the Terminate reason.
            var reason = timedOut ? "timeout" : "switch";
            try
            {
                Logger.Warn("Client connection " + reason + " - disconnecting vpn connections and reverting ip routes");

                // Bounded wait for the tunnel teardown; a fault after the timeout is still logged.
                var removing = vpnServiceHost.Terminate("client connection " + reason);
                // Waits up to VpnTeardownTimeout, which is 180 seconds. A fault within that window
                // surfaces from Wait as an exception and goes to the catch below, which then skips
                // the three resets.
                if (!removing.Wait(VpnTeardownTimeout))
                {
                    Logger.Warn($"VPN teardown did not complete within {VpnTeardownTimeout.TotalSeconds}s");
                    // After a timeout the task keeps running. This continuation logs it if it
                    // faults later, and the resets below run without waiting for it.
                    removing.ContinueWith(t => Logger.Error(t.Exception, "VPN teardown faulted after the connection-break timeout"), TaskContinuationOptions.OnlyOnFaulted);
                }

                // The resets run only after the VPN teardown returns or times out.
                killSwitchManager.Disable();
                lanBlockerController.ResetLanBlocking();
                dnsLeakFixer.Unbind();
            }
            catch (Exception e)
            {
                Logger.Error(e, $"Unexpected exception while handling client connection {reason}.");
            }
        }

        /// <summary>
        /// sender must be the UserProfileManager raising the event, because the cast throws for any
        /// other sender. The current profile's protocol type is forwarded to vpnServiceHost.
        /// </summary>
        private void OnProtocolChanged(object sender, EventArgs e)
        {
            var profileManager = (UserProfileManager)sender;
            vpnServiceHost.SelectProtocol(profileManager.GetCurrentUserProfile().ProtocolType);
        }

        private void OnSessionConnected(object sender, EventArgs e)
        {
            userProfileManager?.DisableExtensiveLogs();
        }

        /// <summary>
        /// Blank or whitespace input is dropped on the calling thread. Parsing and applying run on
        /// the thread pool, so the notifier is not held up. A JSON null deserializes to null and is
        /// ignored. The session-monitor step and the proactive-manager step are guarded separately,
        /// so a failure in one still lets the other run.
        /// </summary>
        private void OnAgentConfigReceived(object sender, string agentConfigJson)
        {
            if (string.IsNullOrWhiteSpace(agentConfigJson))
                return;

            _ = Task.Run(async () =>
            {
                AgentConfig config;
                try
                {
                    config = JsonConvert.DeserializeObject<AgentConfig>(agentConfigJson);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to parse agent config");
                    return;
                }

                if (config == null)
                    return;

                // Apply log level
                try
                {
                    connectionSessionMonitor?.SetLocationStatus(config);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error applying agent config log level");
                }

                // Apply to ProactiveMonitorManager
                try
                {
                    if (proactiveMonitorManager != null)
                    {
                        await proactiveMonitorManager.ApplyConfigAsync(config);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error applying agent config to ProactiveMonitorManager");
                }
            });
        }

        /// <summary>
        /// Stamps the install date whenever the agent version differs from the last recorded one.
        /// </summary>
        private static void StampVersionInstallDate()
        {
            // The comparison ignores case. A null stored value never equals the current version,
            // so it also triggers stamping. The stamp is written in local time.
            var currentVersion = Utils.GetCurrentAppVersion.ToString();
            if (!string.Equals(ServiceSettings.Instance.LastKnownAgentVersion, currentVersion, StringComparison.OrdinalIgnoreCase))
            {
                ServiceSettings.Instance.VersionInstalledAt = DateTime.Now;
                ServiceSettings.Instance.LastKnownAgentVersion = currentVersion;
                Logger.Info($"Agent version change detected; stamping install date for version {currentVersion}");
            }
        }

        /// <summary>
        /// Resolves the invoker on each call and registers the implementation under typeof(T), so
        /// the IPC layer dispatches calls for interface T to it. Throws if either T or the invoker
        /// is unregistered.
        /// </summary>
        public void RegisterCallHandler<T>(IServiceProvider serviceProvider) where T : class
        {
            var invoker = serviceProvider.GetRequiredService<IServerCallInvoker>();
            var impl = serviceProvider.GetRequiredService<T>();
            invoker.RegisterCallHandler(typeof(T), impl);
        }

        /// <summary>
        /// Steps run in a fixed order: stop IPC, release client waits, ask the helper to stop, tear
        /// down the VPN and network blocking, stop the tunnel host and channels, dispose
        /// protection, monitors and config, restore the DNS policy, finalize netfilter, wait for
        /// startup, and dispose the container. Many calls are null-conditional because a stop can
        /// arrive before startup has assigned the field.
        /// </summary>
        public void Stop2()
        {
            // The teardown runs once; a second call waits for it (bounded) instead of repeating it.
            bool isFirstStop;
            // The lock makes the check-and-set atomic, so two concurrent callers cannot both see
            // stopStarted as false.
            lock (stopLock)
            {
                isFirstStop = !stopStarted;
                stopStarted = true;
            }

            if (!isFirstStop)
            {
                // Later callers block up to 30 seconds on stopCompleted; on timeout they return
                // while the teardown is still running.
                if (!stopCompleted.Wait(TimeSpan.FromSeconds(30)))
                    Logger.Warn("Stop() teardown did not complete within 30 seconds; returning to avoid blocking the caller.");
                return;
            }

            try
            {
                Logger.Info("Stop sequence initiated.");
                // IPC is stopped first, before any component below is torn down.
                ipcServer?.Stop();
                // Cancelling ends any WaitClientConnected wait linked to this token.
                clientConnectionCts.Cancel();
                Logger.Info("Split Tunneling finalize before stoping the service.");

                try
                {
                    // Broadcasts ServiceStopRequested with null arguments, then waits up to 5000
                    // ms for the helper service to stop. A failure in either step is only logged.
                    serverCallInvoker.BroadcastCallback(typeof(ICommonServiceCallbacks), nameof(ICommonServiceCallbacks.ServiceStopRequested), null);
                    var helperStopped = ServiceHelper.WaitServiceStopped(DorlaTorProcess.HelperServiceName, 5000);
                    Logger.Info($"HelperService stopped: {helperStopped}");
                }
                catch (Exception e1)
                {
                    Logger.Error(e1, "Failed to stop helper service.");
                }

                Logger.Info("Disconnecting vpn connections and reverting ip routes.");
                // Blocks until the VPN terminates, with no timeout here, unlike
                // BreakClientConnection.
                vpnServiceHost?.Terminate("Service stop").GetAwaiter().GetResult();

                // Network blocking and the DNS binding are reset only after the VPN is gone.
                killSwitchManager?.Disable();
                lanBlockerController?.ResetLanBlocking();
                dnsLeakFixer?.Unbind();

                // Stop the embedded VpnHost, bounded by VpnHostStopTimeout.
                try
                {
                    // GetService returns null when ITunnelHostControl is unregistered, which leads
                    // to the skip branch. The stop wait is bounded by VpnHostStopTimeout, which is
                    // 5 seconds.
                    var tunnelHost = serviceProvider?.GetService<ITunnelHostControl>();
                    if (tunnelHost == null)
                    {
                        Logger.Info("VpnHost manager not resolved; skipping VpnHost stop.");
                    }
                    else if (!tunnelHost.StopAsync().Wait(VpnHostStopTimeout))
                    {
                        Logger.Warn($"VpnHost stop did not complete within {VpnHostStopTimeout.TotalSeconds}s");
                    }
                    else
                    {
                        Logger.Info("VpnHost stop completed.");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to stop VpnHost.");
                }

                Logger.Info("Stopping SdpChannel");
                try
                {
                    // TriggerClose is followed by WaitForClose. Any exception is logged and the
                    // stop continues.
                    sdpChannel.TriggerClose();
                    sdpChannel.WaitForClose();
                    Logger.Info("SdpChannel stopped");
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Exception when trying to close sdp channel");
                }

                Logger.Info("Unloading sdpv2");
                // StopChannelAsync is waited on synchronously before Dispose.
                channelManager?.StopChannelAsync().GetAwaiter().GetResult();
                channelManager?.Dispose();

                // SelfProtection
                Logger.Info("Unloading SelfProtection");
                // The gate is disposed before the self-protection service.
                antiTamperGate?.Dispose();
                ((IDisposable)selfProtectionService)?.Dispose();

                // Dpc
                Logger.Info("Unloading Dpc");
                // The disconnect completes before Dispose.
                remoteCommandChannel?.DisconnectAsync().GetAwaiter().GetResult();
                remoteCommandChannel?.Dispose();

                // Shutdown ProactiveMonitorManager
                Logger.Info("Stopping ProactiveMonitorManager");
                try
                {
                    proactiveMonitorManager?.ShutdownAsync().GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error shutting down ProactiveMonitorManager");
                }

                // Disposing of Configuration Manager
                Logger.Info("Disposing Configuration Manager");
                configurationManager?.Dispose();

                Logger.Info("Stopping logs cleaner");
                logsCleaner?.Stop();
                eventReporter?.StopReportingAsync().GetAwaiter().GetResult();
                Logger.Info("Stopping .NET version moninoring");
                serviceMonitor?.Dispose();
                // NetworkInterfaceProvider is disposed through a static call.
                NetworkInterfaceProvider.Dispose();

                // Restore the original name resolution policy, waiting up to 2s.
                if (!DnsPolicyManager.RestorePolicyAsync().Wait(2000))
                {
                    // RestorePolicyAsync is waited on for 2000 ms. On timeout it keeps running and
                    // only a warning is logged.
                    Logger.Warn("SmartMultiHomedNameResolution policy original value was NOT restored in time");
                }

                // Guarded by netfilterInitialized, so nothing is shut down where Initialize was
                // skipped or returned false.
                if (netfilterInitialized)
                {
                    // This should be last. We want to keep any internet-connection features available as much as possible.
                    try
                    {
                        Logger.Info("Finalizing netfilter...");
                        NetfilterRuleManager.Shutdown();
                    }
                    catch (Exception netfilterError)
                    {
                        Logger.Error(netfilterError, "Failed to finalize Netfilter");
                        // On failure the method returns at once. The finally below still sets
                        // stopCompleted, so waiting callers are released.
                        return;
                    }

                    Logger.Info("Netfilter finalized successfully");
                }

                try
                {
                    // Wait with a timeout returns false after 10 seconds without throwing. It
                    // throws only when the startup task faulted or was cancelled, and that case is
                    // logged as a warning.
                    startupTask?.Wait(TimeSpan.FromSeconds(10));
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "Startup task did not complete cleanly before service stop");
                }

                if (autoLogoutService != null && sessionExpiryScheduler != null)
                {
                    // Removal uses delegates equal to the ones added during startup: same
                    // instance, same methods.
                    autoLogoutService.RemoveAutoLogoutArmed(sessionExpiryScheduler.Arm);
                    autoLogoutService.RemoveAutoLogoutDisarmed(sessionExpiryScheduler.Disarm);
                }

                try
                {
                    // Disposing the container disposes the disposable services it created, so it
                    // comes after every explicit shutdown above.
                    serviceProvider?.Dispose();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to dispose service provider");
                }
            }
            catch (Exception e)
            {
                Logger.Error<Exception>(e);
            }
            finally
            {
                // Release any re-entrant Stop2() callers.
                stopCompleted.Set();
            }
        }

        /// <summary>
        /// Returns false and swaps in a fresh clientConnectionCts when the client was running and
        /// stopped; otherwise returns true and keeps the current source.
        /// </summary>
        private bool RefreshClientCancellation()
        {
            if (serviceMonitor.ClientWasRunningAndStopped())
            {
                // Only re-create the CancellationTokenSource when the client was running and stopped
                clientConnectionCts = new CancellationTokenSource();
                return false;
            }

            return true;
        }

        /// <summary>
        /// When the client app was running and stopped, waits for it to connect again.
        /// Cancelled when the service stops.
        /// </summary>
        /// <returns>True only when the client had not stopped</returns>
        private bool WaitClientConnected(CancellationToken ct = default)
        {
            // Returns false on every path where the client had stopped, whether or not the wait
            // succeeded. ResumeAsync treats false as a restarted client and launches instead of
            // reconnecting.
            if (serviceMonitor.ClientWasRunningAndStopped())
            {
                // A fresh source is created because the previous one may already have been
                // cancelled by OnSuspend or Stop2.
                clientConnectionCts = new CancellationTokenSource();
                // The linked token fires when either clientConnectionCts or the caller's token is
                // cancelled, ending the wait.
                using var linked = LinkedCancellation.Create(clientConnectionCts.Token, ct);
                Logger.Info("Client app is not running, waiting for it to connect...");
                if (!serviceMonitor.WaitClientConnected((CancellationToken)linked))
                {
                    return false;
                }

                Logger.Info("Finished waiting for client app");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Session expiry is suspended first, outside the bounded work. The scheduled work flags
        /// the VPN host as sleeping, cancels client waits, unsubscribes socket exceptions, starts
        /// an SDPv2 disconnect without awaiting it, and reports a sleep event. OnSuspend returns
        /// after at most 1500 ms, even if that work continues.
        /// </summary>
        private void OnSuspend()
        {
            // Taken before the scheduler call, so the elapsed check inside the work includes any
            // delay before the work starts.
            var suspendBeganAt = DateTime.Now;

            sessionExpiryScheduler?.Suspend();

            // The suspend work is bounded to 1500ms.
            suspendResumeScheduler.Suspend(() =>
            {
                try { vpnServiceHost.Sleep(true).GetAwaiter().GetResult(); }
                catch (Exception ex) { Logger.Error(ex, "Failed to set Sleep flag in OnSuspend"); }

                // Cancel client connection timeout when a client is running
                clientConnectionCts.Cancel();
                sdpChannel.UnsibscribeSocketException();

                // Gracefully disconnect SDPv2 if it is not disconnected yet.
                if (channelManager.GetChannelState() != ChannelState.Disconnected)
                {
                    // Fire-and-forget, so the disconnect does not hold up the bounded suspend
                    // work. ConnectSdpAfterResume deals with a disconnect that has not finished by
                    // resume time.
                    _ = Task.Run(async () =>
                    {
                        try { await channelManager.StopChannelAsync(); }
                        catch (Exception ex) { Logger.Warn(ex, "Failed to disconnect SDPv2 on suspend"); }
                    });
                }

                eventReporter.ReportEvent(DorlaTor.Core.EventReporter.ReportingEvent.BuildSystemEvent("system|sleep"));

                // Measured against the 2 second OS limit. For example, work finishing 2.3 seconds
                // after suspendBeganAt logs the warning, while 1.2 seconds only logs a trace.
                if (DateTime.Now - suspendBeganAt > TimeSpan.FromSeconds(2))
                    Logger.Warn("Suspend task completed execution, however it finished AFTER OS resumed from sleep. This might lead to unexpected issues - please review the code executing in OnSuspend and make sure it always completes under 2 seconds.");
                else
                    Logger.Trace("Suspend task completed execution in the 2 seconds timeframe imposed by the OS.");
            }).Wait(1500);
        }

        /// <summary>
        /// Session expiry is rechecked on a pool thread apart from the resume sequence, with its
        /// own error logging. The main work goes to the scheduler as ResumeAsync.
        /// </summary>
        private void OnResume()
        {
            _ = Task.Run(() =>
            {
                try
                {
                    // Re-evaluate the session expiry on resume.
                    autoLogoutService?.CheckLogout();
                    sessionExpiryScheduler?.Resume();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to re-evaluate session expiry on resume");
                }
            });
            suspendResumeScheduler.Resume(ResumeAsync);
        }

        /// <summary>
        /// When the channel is not Disconnected, DisconnectSdpAndWait is awaited; its timeout or
        /// cancellation throws, which is logged, and the connect goes ahead. StartChannelAsync is
        /// started without awaiting, so this method returns before the channel connects.
        /// </summary>
        internal async Task ConnectSdpAfterResume(CancellationToken token)
        {
            // Make sure SDPv2 is disconnected before it is started again.
            try
            {
                if (channelManager.GetChannelState() != ChannelState.Disconnected)
                {
                    Logger.Info($"SDPv2 not Disconnected on resume (state={channelManager.GetChannelState()}); " +
                        "disconnecting before connect (suspend disconnect likely did not complete).");
                    await DisconnectSdpAndWait(token);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to reset SDPv2 to Disconnected on resume; connecting anyway");
            }
            _ = channelManager.StartChannelAsync();
        }

        /// <summary>
        /// Stops SDPv2 and waits up to 5 seconds for it to reach a terminal state.
        /// </summary>
        internal async Task DisconnectSdpAndWait(CancellationToken token)
        {
            // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
            // thread that raises the state change.
            var terminalStateSource = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<ChannelState> onChannelStateChanged = (sender, state) =>
            {
                // Disconnected and Error both count as terminal; any other state keeps the wait
                // going.
                if (state == ChannelState.Disconnected || state == ChannelState.Error)
                {
                    Logger.Info($"SDPv2 reached terminal state {state}");
                    terminalStateSource.TrySetResult();
                }
            };
            // The listener is added before StopChannelAsync, so a terminal state raised right away
            // is not missed.
            channelManager.AddChannelStateListener(onChannelStateChanged);
            try
            {
                _ = channelManager.StopChannelAsync();
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                // Linked to the caller's token, so WaitAsync throws OperationCanceledException
                // after 5 seconds or on caller cancellation, whichever comes first.
                timeout.CancelAfter(TimeSpan.FromSeconds(5));
                await terminalStateSource.Task.WaitAsync(timeout.Token);
            }
            finally
            {
                // Removed on every path, including the timeout, so the handler does not stay
                // attached to the channel manager.
                channelManager.RemoveChannelStateListener(onChannelStateChanged);
            }
        }

        /// <summary>
        /// Handles power events like standby.
        /// </summary>
        public bool OnPowerEvent2(PowerBroadcastStatus powerStatus)
        {
            // Always returns true. The suspend group and the resume group below are checked
            // independently.
            Logger.Info("OnPowerEvent " + powerStatus.ToString());

            // With simulation on, each PowerStatusChange becomes an alternating fake event.
            // simulatedResume starts false, so the first becomes Suspend, the next ResumeSuspend,
            // then Suspend again.
            if (TroubleshootingSwitches.TroubleshootingHelper.SimulatePowerEvents() && powerStatus == PowerBroadcastStatus.PowerStatusChange)
            {
                powerStatus = simulatedResume ? PowerBroadcastStatus.ResumeSuspend : PowerBroadcastStatus.Suspend;
                simulatedResume = !simulatedResume;
            }

            // Forward power events to the idle monitoring service
            try
            {
                // Forwarded before suspend or resume handling; a failure is only logged.
                windowsServiceHost?.OnPowerEvent(powerStatus);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error forwarding power event to idle monitoring service");
            }

            // QuerySuspend and Suspend both enter OnSuspend, so a query followed by the actual
            // suspend runs it twice.
            if (powerStatus == PowerBroadcastStatus.QuerySuspend || powerStatus == PowerBroadcastStatus.Suspend)
            {
                Logger.Info("S3 Standby started");
                OnSuspend();
            }

            // Any of three resume statuses enters OnResume. Other statuses, such as a plain
            // PowerStatusChange, are only forwarded.
            if (powerStatus == PowerBroadcastStatus.ResumeSuspend || powerStatus == PowerBroadcastStatus.ResumeCritical || powerStatus == PowerBroadcastStatus.ResumeAutomatic)
            {
                Logger.Info("S3 Standby completed");
                OnResume();
            }

            return true;
        }

        /// <summary>
        /// Determines if the client is no longer logged in and we need to abort the reconnect
        /// </summary>
        /// <returns>True if user logged out and the reconnect should be cancelled</returns>
        private async Task<bool> IsLoggedOutAsync()
        {
            // Any status other than LoggedIn counts as logged out, not only LoggedOut.
            var loginStatus = await userSessionManager.GetLoginStatus();
            if (loginStatus.Status != LoginStatus.LoggedIn)
            {
                Logger.Info("User is logged out, reconnect cancelled.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Forwards session-change notifications; each forward is guarded so a downstream error never faults the caller.
        /// </summary>
        public void OnSessionChange(SessionChangeReason reason)
        {
            Logger.Info($"OnSessionChange: {reason}");

            try
            {
                sessionMonitor?.RaiseSessionChange(reason);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error during session-change notification");
            }

            try
            {
                windowsServiceHost?.OnSessionChange(reason);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error forwarding session change event to idle monitoring service");
            }

            try
            {
                userSessionManager?.OnWindowsSessionChanged(reason);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error forwarding session change event to the login service");
            }
        }

        /// <summary>
        /// Disconnect and remove vpn connections, reverting the ip routes.
        /// </summary>
        public void OnServiceShutdown()
        {
            // Cancels pending client waits before blocking on VPN termination, which has no
            // timeout here.
            Logger.Info("Service is being shut down...");
            clientConnectionCts.Cancel();
            // Disconnect and remove vpn connections, reverting the ip routes.
            vpnServiceHost.Terminate("Service is being shut down").GetAwaiter().GetResult();
        }

        /// <summary>
        /// Logs out of the VPN on uninstall
        /// </summary>
        public static void LogoutOnUninstall()
        {
            // Static and independent of startup state, so it takes its own logger. A false result
            // and an exception are both logged as errors, and neither is rethrown.
            NLog.Logger logger = LogManager.GetCurrentClassLogger();
            try
            {
                if (!DeviceSessionContext.LogoutFromServiceDirectory())
                {
                    logger.Error("Failed to logout during uninstall.");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to logout during uninstall: ");
            }
        }

        /// <summary>
        /// Creates the objects that Stop2, OnSuspend and OnServiceShutdown use even before startup
        /// assigns anything: the lock, the unset event, the scheduler and an initial token source.
        /// </summary>
        public ServiceHost2()
        {
            stopLock = new object();
            stopCompleted = new ManualResetEventSlim(initialState: false);
            suspendResumeScheduler = new SuspendResumeScheduler();
            clientConnectionCts = new CancellationTokenSource();
        }

        /// <summary>
        /// Runs once before first use of the type. It sets 5 seconds for the VpnHost stop and 180
        /// seconds for the VPN teardown on a broken client connection.
        /// </summary>
        static ServiceHost2()
        {
            Logger = LogManager.GetCurrentClassLogger();
            VpnHostStopTimeout = TimeSpan.FromSeconds(5);
            VpnTeardownTimeout = TimeSpan.FromSeconds(180);
            IsReady = true;
            UptimeStopwatch = Stopwatch.StartNew();
            ResumeStopwatch = new Stopwatch();
        }

        /// <summary>
        /// Marks the VPN host as sleeping, reconnects SDPv2, unbinds DNS, then reconnects the VPN
        /// or launches it from the profile, runs checks and updates, reopens the SdpChannel and
        /// clears the sleep flag. The token is checked between steps, so cancellation takes effect
        /// at the next check. The finally clears Sleep and IsResumingAfterSleep on every exit,
        /// including the early returns.
        /// </summary>
        private async Task ResumeAsync(CancellationToken token)
        {
            Logger.Trace("OnResume enty point");
            eventReporter.ReportEvent(ReportingEventV2.BuildInitAgentWokenUpStartEvent(DateTime.UtcNow));

            var whenArriveAtOnResume = DateTime.Now;
            ResumeStopwatch.Start();
            try
            {
                token.ThrowIfCancellationRequested();
                // Sleep(true) marks the host as sleeping at the start of resume, as the suspend
                // work does, until the channel reopens below.
                await vpnServiceHost.Sleep(true);

                eventReporter.ReportEvent(ReportingEventV2.BuildInitAgentWokenUpEndEvent(DateTime.UtcNow));

                // Reconnect SDPv2.
                await ConnectSdpAfterResume(token);

                sdpChannel.TriggerDispose();
                Logger.Trace("SdpChannel.TriggerDispose();");
                token.ThrowIfCancellationRequested();

                dnsLeakFixer.Unbind();
                token.ThrowIfCancellationRequested();
                // True means the client never stopped, so the VPN reconnects with
                // IsResumingAfterSleep set. False means the client had stopped, which leads to
                // Launch below.
                if (WaitClientConnected(token))
                {
                    vpnServiceHost.IsResumingAfterSleep = true;
                    await vpnServiceHost.Reconnect("awake");
                }
                else
                {
                    // The client app had stopped: launch from the saved profile instead of reconnecting.
                    Logger.Trace("Fast startup detected, triggering Launch instead of Reconnect");
                    // ConnectOnLaunch counts only when its Value is true; a missing profile or
                    // setting gives false.
                    await vpnServiceHost.Launch(userProfileManager.GetCurrentUserProfile()?.ConnectOnLaunch?.Value == true);
                }
                token.ThrowIfCancellationRequested();

                // A logged-out user ends the resume here; the finally still clears the sleep
                // flags.
                if (await IsLoggedOutAsync())
                {
                    return;
                }

                wifiSvcHandler.RunWifiSecurityCheck();
                token.ThrowIfCancellationRequested();

                eventReporter.ReportEvent(DorlaTor.Core.EventReporter.ReportingEvent.BuildNetworkEvent("awake|disconnect|onAwake", "", "", null, null));
                token.ThrowIfCancellationRequested();

                // Only perform application updates on wake up.
                var updated = await agentUpdatesSvc.PerformAutoUpdateIfRequired();
                // When an update ran, the remaining steps, including reopening the SdpChannel, are
                // skipped.
                if (updated)
                {
                    Logger.Info("Performing auto update on session unlock after sleep.");
                    eventReporter.ReportEvent(DorlaTor.Core.EventReporter.ReportingEvent.BuildSystemEvent("system|awake"));
                    return;
                }

                // Wait until the channel closes so Open doesn't race a still-closing channel.
                token.ThrowIfCancellationRequested();
                sdpChannel.WaitForCloseIndefinitely(token);
                await sdpChannel.TriggerOpen();
                Logger.Info("Triggered Open, waiting until SdpChannel is on Opened state");
                // channelOpened gates the wait for a VPN connection below.
                var channelOpened = await sdpChannel.WhenOpened(token);
                Logger.Info("Finished waiting SdpChannel opened");

                // Mark that we're not sleeping.
                await vpnServiceHost.Sleep(false);

                eventReporter.ReportEvent(DorlaTor.Core.EventReporter.ReportingEvent.BuildSystemEvent("system|awake"));

                if (await IsLoggedOutAsync())
                {
                    return;
                }

                trustedWiredNetworkService.IsEnabled();

                // Waits for Connected only when the VPN is neither Disconnected nor Disconnecting
                // and the channel opened.
                if (vpnServiceHost.CurrentConnectionState != VPNConnectionState.Disconnected
                    && vpnServiceHost.CurrentConnectionState != VPNConnectionState.Disconnecting
                    && channelOpened)
                {
                    Logger.Info("Waiting for connect after sleep.");
                    // Task.Delay with an infinite timeout ends only when the token cancels, so
                    // WhenAny waits for Connected or cancellation with no other limit. A cancelled
                    // delay does not make WhenAny throw.
                    await Task.WhenAny(
                        vpnServiceHost.WhenInState(VPNConnectionState.Connected),
                        Task.Delay(Timeout.Infinite, token)
                    );

                    if (token.IsCancellationRequested == false)
                    {
                        var diff = DateTime.Now - whenArriveAtOnResume;
                        // Convert.ToInt32 rounds to the nearest integer with ties to even: 12.6
                        // seconds reports 13, and 12.5 reports 12.
                        int diffSec = Convert.ToInt32(diff.TotalSeconds);
                        Logger.Info($"Vpn finally connected after sleep. (Time:{diffSec}s)");
                        eventReporter.ReportEvent(DorlaTor.Core.EventReporter.ReportingEvent.BuildAwakeConnectTimeEvent(diffSec));
                    }
                }
            }
            finally
            {
                try
                {
                    // Mark that we finished resuming from sleep
                    await vpnServiceHost.Sleep(false);
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Failed to clear Sleep flag in OnResume finally block");
                }

                // Cleared on every exit path, including the early returns and exceptions.
                vpnServiceHost.IsResumingAfterSleep = false;
            }
        }
    }
}
