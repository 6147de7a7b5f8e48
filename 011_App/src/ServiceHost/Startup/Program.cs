/*
 * Registers the service host's components with the dependency-injection container: networking,
 * IPC, VPN tunnels, health checks, telemetry, self-protection, pre-login and session handling.
 * Most concrete types are registered once as singletons. Their interfaces are then added as
 * factory lambdas that resolve that same concrete registration, so every alias shares one
 * instance. Apart from the DNS resolver and leak fixer built up front, objects are created lazily
 * on first resolution. Where a service type is registered more than once, a single resolution gets
 * the last registration and an enumeration gets all of them in registration order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using AgentConfiguration;
using AgentEvents.Publishing;
using AgentUpdates;
using AirplaneModeChecks;
using App.DependencyInjection;
using App.Hardware;
using App.Ipc;
using App.Login;
using App.SilentSso;
using App.Sso;
using App.Sso.Contracts;
using App.Statistics;
using App.Support;
using ArchiveCore;
using Authentication;
using AutoLogout;
using BatchProcessing;
using ChannelManagement;
using ChinaGeo;
using ChinaGeoDetection;
using ChinaLicenseGating;
using ChinaLicenseStates;
using ChinaLicensing;
using ChinaNetworkMonitoring;
using ChinaProbe.Endpoints;
using ChinaProbe.Firewall;
using ChinaProbe;
using ChinaProbeRouting;
using ClientProcess;
using ConfigSnapshotReporting = SnapshotReporting;
using ConnectivityHealth;
using ConnectivityMonitoring;
using ConnectionDecision;
using ConnectionStatistics;
using ConnectionTiming;
using Cphsmon.Api;
using Diagnostics.Collection;
using DiagnosticsBase;
using DiagnosticsCollection;
using DiagnosticsLogs;
using DnsLeakFix;
using DnsProbes;
using DpcCompliance;
using DpcEvents;
using DpcInformer;
using DpcManagement;
using EndpointSources;
using EnvironmentUpdates;
using EnvironmentSwitching;
using EventReporting;
using EventReporting3;
using EventSubscriptions;
using Feature.Toggles;
using FileStore;
using FileSystemAdapter;
using Firewall;
using FirewallScopes;
using FlagEvaluation;
using Flags.Provider;
using HardwareIdentity;
using HttpTransport;
using IdentityProviders;
using Identification;
using IdleLogout;
using IdleTiming;
using Ipc.ClientSession;
using IpcConfig;
using IpcHealthChecks;
using IpRouting;
using Ipv6Control;
using KillSwitch;
using LanIsolation;
using LanMonitoring;
using LogLevels;
using LogsCollection;
using Microsoft.Extensions.DependencyInjection;
using Monitoring.Watchers;
using MtuDetection;
using NetworkBlocking;
using NetworkChecks;
using NetworkFilterFacade;
using NetworkIdentityMonitoring;
using NetworkIdentityWatch;
using NetworkInterfaces;
using NetworkMonitoring;
using NetworkRouting;
using Networking.InterfaceMetrics;
using Networking.Routes;
using NLog;
using OpenVpnConnector;
using Zenrora.CrossSolution;
using Zenrora.CrossSolution.Logging;
using Zenrora.SelfProtection;
using Zenrora.SelfProtection.Common;
using Zenrora.SelfProtection.Config;
using Zenrora.SelfProtection.Events;
using Zenrora.SelfProtection.Events.Aggregation;
using Zenrora.SelfProtection.Events.Enrichers;
using Zenrora.SelfProtection.Events.Filtering;
using Zenrora.SelfProtection.Events.Helpers;
using Zenrora.SelfProtection.Events.Throttle;
using Zenrora.SelfProtection.FileSystemProtection;
using Zenrora.SelfProtection.ProcessProtection;
using Zenrora.SelfProtection.RegistryProtection;
using PingProbes;
using PingProbing;
using PlapActivity;
using PowerNotifications;
using PreLogin;
using PreLoginAgent;
using PreLoginFlow;
using PreLoginStorage;
using PreLogonStateMachine;
using ProactiveMonitoring;
using ProbeRouting;
using ProfileSource;
using ProfileSync;
using ProfileSyncContracts;
using PublicIpLookup;
using Readiness;
using RemoteCommands;
using RouteHealthChecks;
using RouteHealthContracts;
using RouterProbes;
using DorlaTor.Agent.Analytics;
using DorlaTor.Core;
using DorlaTor.Core.Connectivity;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Http.Client;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.InterProcessCommunication;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Security;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Core.WebApiForSmb.Auth0.SilentSso;
using DorlaTor.Device;
using DorlaTor.Service;
using SdpBundles;
using SdpChannelHandling;
using SdpV2Client;
using SdpV2Integration;
using SelfProtectionGate;
using ServerConnectivity;
using ServiceConfiguration;
using ServiceMonitoring;
using SessionChange;
using SessionEvents;
using SessionExpiry;
using Sessions.Notifications;
using SessionTracking;
using SignInClient;
using StartupPolicy;
using StuckConnectingContracts;
using StuckConnectingHealthChecks;
using SwgAgent;
using SwgStartup;
using TcpConnect;
using TcpConnectors;
using Telemetry.Reporting;
using TenantInfoManagement;
using Timeouts.Provider;
using TrustedNetworks;
using TrustedWiredNetworks;
using Tunnel.HostControl;
using TunnelControl;
using TunnelProbes;
using TunnelServices;
using UiCallbacks;
using UiProcessContracts;
using UiProcessHealthChecks;
using UiSessions;
using UiStartup;
using UserAccess;
using UserIdentity;
using UserNameResolution;
using UserProfileHost;
using UserSessions;
using VpnConnectionControl;
using VpnConnectorContract;
using VpnControl;
using VpnHostBridge;
using VpnHostConnection;
using VpnHostEvents;
using VpnService;
using VpnService2;
using WifiIpcService;
using WifiScanning;
using WifiScanning2;
using WindowsServiceHost;
using WireGuardHealthChecks;
using WireGuardHealthContracts;
using WireGuardTunnel;
using Yarkon.Agent.Client;
using ZipArchiving;
using DeviceState;
using FileSystemOperations = FileSystemAdapter.FileSystemOperations;

namespace ServiceHost.Startup
{
    /// <summary>
    /// Composition root for the service host. It only wires dependencies and starts nothing itself;
    /// side effects such as the settings reads and the telemetry hookup happen either while
    /// registering or when a factory first runs.
    /// </summary>
    public class Startup2
    {
        /// <summary>
        /// Class-wide NLog logger, used here only to report whether IPC caller verification is
        /// active.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Builds the container's registrations in one pass. The aliasing pattern used throughout,
        /// `services.AddSingleton&lt;IFoo&gt;(p =&gt; p.GetService&lt;Foo&gt;())`, depends on `Foo`
        /// also being registered; without it, `GetService` yields null and `GetRequiredService`
        /// throws on first resolution. Duplicate registrations of one service type are resolved by
        /// order: a single resolution returns the last one added.
        /// </summary>
        public void ConfigureServices(IServiceCollection services)
        {
            // One DeviceSessionContext instance backs both context interfaces below, so state
            // written through IDeviceContextState is visible through IDeviceContext.
            services.AddSingleton<DeviceSessionContext>();
            services.AddSingleton<IDeviceContext>(provider => provider.GetRequiredService<DeviceSessionContext>());
            services.AddSingleton<IDeviceContextState>(provider => provider.GetRequiredService<DeviceSessionContext>());

            // Created eagerly with a single fixed upstream address rather than by the container,
            // so the same object is handed out by the factory registration further down.
            var dns = new DnsResolution.DnsResolver(new[] { IPAddress.Parse("8.8.8.8") });
            var dnsLeakFix = new DnsLeakFixer();
            // A missing setting (null) counts as enabled; only an explicit false turns the leak
            // fix off.
            dnsLeakFix.SetEnabled(ServiceSettings.Instance.DnsLeakFixEnabled ?? true);

            // The Yarkon client wrapper and the event reporter are each a single instance exposed
            // under several types. Code that asks for IAgentEventPublisher, EventReporterBase or
            // IEventReporter therefore shares state with code that asks for the concrete class.
            services.AddSingleton<YarkonAgentClientWrapper>();
            services.AddSingleton<IAgentEventPublisher>(provider => provider.GetService<YarkonAgentClientWrapper>());
            services.AddSingleton<YarkonEventReporter>();
            services.AddSingleton<EventReporterBase>(provider => provider.GetService<YarkonEventReporter>());
            services.AddSingleton<IEventReporter>(provider => provider.GetRequiredService<YarkonEventReporter>());
            services.AddSingleton<AutoLogoutService>();
            services.AddSingleton<SessionExpiryScheduler>();
            // Returns the resolver built above instead of letting the container construct one, so
            // the instance already exists before the container is built.
            services.AddSingleton(provider => dns);
            services.AddSingleton<KillSwitchManager>();
            services.AddSingleton<NetworkFilterService>();
            services.AddSingleton<IFirewallRuleManager>(provider => provider.GetService<NetworkFilterService>());
            services.AddSingleton<NetworkAdapterMonitor>();
            services.AddSingleton<IMonitorWatcher>(provider => provider.GetService<NetworkAdapterMonitor>());
            services.AddSingleton<LanBlockerController>();
            // Hands out the pre-configured leak fixer, whose enabled flag was already applied
            // above. ITelemetryReporter on the next line resolves to this same object.
            services.AddSingleton(provider => dnsLeakFix);
            services.AddSingleton<ITelemetryReporter>(provider => provider.GetService<DnsLeakFixer>());
            services.AddSingleton<NetworkRouteCache>();
            services.AddSingleton<INetworkManager>(provider => provider.GetService<NetworkRouteCache>());
            // The MTU detector is built by hand so its blocking mode is set before any consumer
            // sees it. An unset setting leaves blocking off, the opposite default from the DNS
            // leak fix. The same instance is also served as INetworkBlocker.
            services.AddSingleton(provider =>
            {
                var mtuDetector = new MtuDetector(provider.GetService<INetworkManager>(), provider.GetService<YarkonEventReporter>());
                mtuDetector.SetBlocking(ServiceSettings.Instance.MtuDetectionEnabled ?? false);
                return mtuDetector;
            });
            services.AddSingleton<INetworkBlocker>(provider => provider.GetService<MtuDetector>());
            services.AddSingleton<RouteManager>();
            services.AddSingleton<INetworkChecker>(provider => provider.GetService<RouteManager>());
            services.AddSingleton<UserConfigManager>();
            // The store receives a delegate rather than a tenant id, so the id is looked up each
            // time the store calls it. This picks up the device context's current values instead
            // of the ones present when the store was built.
            services.AddSingleton<IGlobalConfigMachineSnapshotStore>(provider => new GlobalConfigMachineSnapshotStore(() =>
            {
                var deviceContextState = provider.GetRequiredService<IDeviceContextState>();
                // The device-level original tenant id wins when it is non-empty. An empty or null
                // value falls through to the service context state. If that state is null, the
                // delegate returns null. For example, OriginalTenantId "" with a service state
                // holding "t1" yields "t1".
                if (!string.IsNullOrEmpty(deviceContextState.OriginalTenantId))
                {
                    return deviceContextState.OriginalTenantId;
                }
                return deviceContextState.GetServiceContextState()?.OriginalTenantId;
            }));
            services.AddSingleton<GlobalConfigManager>();
            services.AddSingleton<IEnvironmentUpdater, EnvironmentSwitcher>();
            services.AddSingleton<EndpointSourceBase, ChinaProbeEndpointProvider>();
            services.AddSingleton<IChinaProbeTrustAnchors, ChinaProbeTrustAnchors>();
            services.AddSingleton<IBatchProcessor, ChinaProbeClient>();
            services.AddSingleton<IIdentityProvider, UserIdentityProvider>();
            services.AddSingleton<IReadinessProbe, ChinaAgentLicense>();
            services.AddSingleton<ChinaLicenseState, ChinaLicenseGate>();
            services.AddSingleton<ChinaConnectivityContracts.ChinaConnectivityManager, ChinaConnectivity.ChinaConnectivityManager>();
            // An explicit cast, so if the registered ChinaConnectivityManager implementation does
            // not implement ISessionListener, resolving this entry throws InvalidCastException.
            // This is the first ISessionListener registration, so it comes first when all
            // listeners are enumerated.
            services.AddSingleton<ISessionListener>(provider => (ISessionListener)provider.GetRequiredService<ChinaConnectivityContracts.ChinaConnectivityManager>());
            services.AddSingleton<Firewall2, ChinaProbeFirewallScope>();
            services.AddSingleton<ProbeRouteGuard, ChinaProbeRouter>();
            services.AddSingleton<ChinaGeoDetector, ChinaPublicIpDetector>();
            // Consumers that take Lazy<ChinaGeoDetector> do not construct the detector, or its
            // dependencies, until they first read Value. Every reader shares the one singleton
            // detector.
            services.AddSingleton(provider => new Lazy<ChinaGeoDetector>(() => provider.GetRequiredService<ChinaGeoDetector>()));
            services.AddSingleton<ChinaNetworkChangeMonitor>();
            services.AddSingleton<HardwareIdentityProvider, HardwareIdProvider>();
            services.AddSingleton<NetworkIdentityMonitor>();
            services.AddSingleton<PublicIpMonitor>();
            // The configuration manager comes from a factory method rather than a constructor and
            // is given the shared EventReporterBase, which is the Yarkon reporter registered
            // above.
            services.AddSingleton(provider => DorlaTor.Core.Configuration.ConfigurationManagerFactory.Create(provider.GetRequiredService<EventReporterBase>()));
            services.AddSingleton<IFeatureToggle, Ipv6Disabler>();
            services.AddSingleton<SwgManager>();
            services.AddSingleton<ISignInClient>(provider => provider.GetRequiredService<SwgManager>());

            services.AddForwardedSingleton<ServiceMonitor, IServiceMonitorSvc>();
            services.AddSingleton<VpnConnectionStateMachine>();

            // The bypass flag only affects logging here; the verifier wrapper is registered the
            // same way in both branches. It is logged at Error level so the disabled state stands
            // out in the logs.
            if (ProcessVerifierWrapper.IsBypassEnabled)
            {
                _logger.Error(
                    "IPC caller verification is DISABLED in this build (DEBUG or LOCAL_DEV_BUILD). " +
                    "All IPC connections will be accepted without signer verification. " +
                    "This must NEVER ship in a Release build. " +
                    "For end-to-end bypass to work, the ENTIRE solution must be rebuilt with the same signal — " +
                    "any project still on a stricter-built DorlaTor.Core (UI, HelperService, etc.) will reject the unsigned peer.");
            }
            else
            {
                _logger.Info("IPC caller verification is enabled (ProcessVerifier will gate every connection).");
            }
            services.AddSingleton<IProcessVerifier, ProcessVerifierWrapper>();

            // The main IPC server listens on the process's main pipe name and uses the registered
            // verifier for incoming connections. The second constructor argument is passed as
            // null.
            services.AddSingleton(provider => new IpcServer(DorlaTorProcess.MainPipeName, null, provider.GetRequiredService<IProcessVerifier>()));
            services.AddSingleton<IIpcServer>(provider => provider.GetRequiredService<IpcServer>());
            // The call invoker wraps the same IpcServer singleton, so outgoing calls and incoming
            // connections go through one server instance.
            services.AddSingleton(provider => new ServerCallInvoker(provider.GetRequiredService<IpcServer>()));
            services.AddSingleton<IServerCallInvoker>(provider => provider.GetRequiredService<ServerCallInvoker>());
            services.AddSingleton<IpcCallbackProxyFactory>();
            // Each callback interface gets its own proxy, produced once by the shared proxy
            // factory through CreateIpcCallbackProxy and then cached as a singleton.
            services.AddSingleton(provider => CreateIpcCallbackProxy<ILoginSvcCallback>(provider));
            services.AddSingleton(provider => CreateIpcCallbackProxy<ISvcToUiCallbacks>(provider));
            services.AddSingleton(provider => CreateIpcCallbackProxy<IVpnSvcCallback>(provider));

            // The relay is the single implementation of IVpnHostEventsHub, and VpnHostClient is
            // likewise exposed as ITunnelHostControl. VpnHostClient is also added to the session
            // listener list further down.
            services.AddSingleton<VpnHostEventRelay>();
            services.AddSingleton<IVpnHostEventsHub>(provider => provider.GetRequiredService<VpnHostEventRelay>());
            services.AddSingleton<VpnHostConnector>();
            services.AddSingleton<VpnHostClient>();
            services.AddSingleton<ITunnelHostControl>(provider => provider.GetRequiredService<VpnHostClient>());

            services.AddForwardedSingleton<ServiceConfigService, IServiceConfigSvc>();
            services.AddForwardedSingleton<WifiSvcHandler, IWifiSvc>();

            services.AddSingleton<NetworkConnectivityMonitor>();
            services.AddSingleton<IConnectivityMonitor>(provider => provider.GetService<NetworkConnectivityMonitor>());
            services.AddSingleton<PingProbe>();
            services.AddSingleton<IPingProbe>(provider => provider.GetService<PingProbe>());
            services.AddSingleton<AirplaneModeChecker>();
            services.AddSingleton<IFlagProvider>(provider => provider.GetService<AirplaneModeChecker>());
            services.AddSingleton<RouterProbe>();
            services.AddSingleton<IProfileSource>(provider => provider.GetService<RouterProbe>());
            services.AddSingleton<TcpConnector>();
            services.AddSingleton<ITcpConnector>(provider => provider.GetService<TcpConnector>());
            services.AddSingleton<DnsNameProbe>();
            services.AddSingleton<DnsProbeContracts.DnsResolver>(provider => provider.GetService<DnsNameProbe>());
            services.AddSingleton<InternetProbes.InternetProbe>();
            services.AddSingleton<InternetProbing.InternetProbe>(provider => provider.GetService<InternetProbes.InternetProbe>());
            services.AddSingleton<TunnelProbe>();
            services.AddSingleton<IFlagEvaluator>(provider => provider.GetService<TunnelProbe>());
            services.AddSingleton<ConnectingTimeTracker>();
            services.AddSingleton<ITimeoutProvider>(provider => provider.GetRequiredService<ConnectingTimeTracker>());
            // Client process monitoring is served by the ServiceMonitor registered earlier through
            // AddForwardedSingleton, not by a separate instance.
            services.AddSingleton<IClientProcessMonitor>(provider => provider.GetRequiredService<ServiceMonitor>());
            services.AddSingleton<IpcBrokenHealthCheck>();
            services.AddSingleton<IAuthProvider>(provider => provider.GetRequiredService<IpcBrokenHealthCheck>());
            services.AddSingleton<StuckConnectingHealthCheck>();
            services.AddSingleton<IStuckConnectingHealthCheck>(provider => provider.GetRequiredService<StuckConnectingHealthCheck>());
            services.AddSingleton<UiProcessMissingHealthCheck>();
            services.AddSingleton<IUiProcessHealthCheck>(provider => provider.GetRequiredService<UiProcessMissingHealthCheck>());
            services.AddSingleton<WireGuardHealthCheck>();
            services.AddSingleton<IWireGuardHealthCheck>(provider => provider.GetRequiredService<WireGuardHealthCheck>());
            services.AddSingleton<RouteHealthCheck>();
            services.AddSingleton<IRouteHealthCheck>(provider => provider.GetRequiredService<RouteHealthCheck>());
            services.AddSingleton<ConnectivityHealthMonitor>();
            services.AddSingleton<IDpcEventReporter>(provider => provider.GetRequiredService<ConnectivityHealthMonitor>());
            services.AddSingleton<ConnectionDecisionEvaluator>();
            services.AddSingleton<IConnectionDecisionEvaluator>(provider => provider.GetRequiredService<ConnectionDecisionEvaluator>());
            services.AddSingleton<DpcInformerService>();
            services.AddSingleton<IDpcInformerSvc>(provider => provider.GetService<DpcInformerService>());
            services.AddSingleton<TrustedWiredNetworkService>();
            services.AddSingleton<EventReportingService>();
            services.AddSingleton<IEventReportingSvc>(provider => provider.GetService<EventReportingService>());
            services.AddSingleton<OsqueryService>();
            services.AddSingleton<IOsquerySvc>(provider => provider.GetService<OsqueryService>());
            services.AddSingleton<ConnectionSettingsService>();
            // The Telemetry.Use call runs when SnowplowReporter is first resolved, not when this
            // method runs. Snowplow telemetry is routed to the event reporter only once something
            // asks for SnowplowReporter, ISnowplowSvc or ISessionEventSink.
            services.AddSingleton(provider =>
            {
                // The events SnowplowReporter's Telemetry takes go to the agent's event reporter.
                SnowplowReporting.Telemetry.Use(provider.GetRequiredService<EventReporterBase>());
                return new SnowplowReporter(provider.GetRequiredService<ConnectionSettingsService>(), provider.GetRequiredService<IServerCallInvoker>());
            });
            services.AddSingleton<ISnowplowSvc>(provider => provider.GetService<SnowplowReporter>());
            services.AddSingleton<ISessionEventSink>(provider => provider.GetService<SnowplowReporter>());
            services.AddSingleton<ConfigSnapshotReporting.ConfigSnapshotReporter>();

            services.AddSingleton(provider =>
            {
                // The China-environment flag is read once, when the channel is first resolved, and
                // passed into its constructor. A later change to that flag does not reach the
                // existing channel.
                return new SdpChannel(provider.GetRequiredService<IEventReportingSvc>(), provider.GetRequiredService<IConnectionDecisionEvaluator>(), DorlaTor.Core.ConfigurationManager.IsChinaEnvironment);
            });

            // The generic channel interface resolves to the one SdpChannel instance. The Lazy
            // wrapper registered further down defers this same resolution.
            services.AddSingleton<ISdpChannel<SdpChannelState>>(provider =>
            {
                return provider.GetService<SdpChannel>();
            });

            services.AddSingleton<SdpV2Manager>();
            services.AddSingleton<IChannelManager>(provider => provider.GetService<SdpV2Manager>());
            services.AddSingleton<SdpV2EventHandler>();
            services.AddSingleton<ICphsmonApi>(sp =>
            {
                // A null executable directory makes the first resolution of ICphsmonApi throw, not
                // ConfigureServices. The client library path is built next to the executable.
                var exeDir = DorlaTorProcess.ExeDir ?? throw new InvalidOperationException("Cannot resolve cphsmon-client.dll path: DorlaTorProcess.ExeDir is null");
                return new CphsmonApi(DorlaTorProcess.ProductName, Path.Combine(exeDir, "cphsmon-client.dll"));
            });

            // The self-protection pieces (inventory, event builder, throttler, aggregator,
            // enrichers and the process, file system and registry managers) are plain singletons.
            // SelfProtectionService below gets whichever of them its constructor asks for.
            services.AddSingleton<IProtectionInventory, ProtectionInventory>();
            services.AddSingleton<AntiTamperingEventBuilder>();
            services.AddSingleton<EventThrottler>();
            services.AddSingleton<IAntivirusProcessRegistry, AntivirusProcessRegistry>();
            services.AddSingleton<EventAggregator>();
            services.AddSingleton<ProcessProtectionEventEnricher>();
            services.AddSingleton<FileSystemProtectionEventEnricher>();
            services.AddSingleton<RegistryProtectionEventEnricher>();
            services.AddSingleton<IEventsManager, EventsManager>();
            services.AddSingleton<IProcessProtectionManager, ProcessProtectionManager>();
            services.AddSingleton<IFileSystemProtectionManager, FileSystemProtectionManager>();
            services.AddSingleton<IRegistryProtectionManager, RegistryProtectionManager>();
            services.AddSingleton<SelfProtectionConfigBuilder>();
            services.AddSingleton<AeDebugManager>();
            services.AddSingleton<IStartupApprovalManager, StartupApprovalManager>();
            services.AddSingleton<IUserAccessChecker, StartupPolicyChecker>();

            // Inject on-demand startup reasons from Autorun.
            services.AddSingleton<IUserNameResolver>(provider => new UiStartupGate(() =>
                Autorun.Instance?.GetStartReasons() ?? default(AppStartReasons),
                provider.GetRequiredService<IStartupApprovalManager>(),
                provider.GetRequiredService<IUserAccessChecker>()));
            services.AddSingleton<SelfProtectionService>();
            services.AddSingleton<ISelfProtectionService>(provider => provider.GetRequiredService<SelfProtectionService>());

            services.AddSingleton<AntiTamperGate>();
            services.AddSingleton<IRemoteCommandChannel, DpcManager>();
            services.AddSingleton<ISdpBundleControl, DpcComplianceService>();
            services.AddSingleton<ProactiveMonitorManager>();
            services.AddForwardedSingleton<AgentConfigChecker, ISessionNotifier>();

            services.AddSingleton<ILogSettingsLoader, LogSettingsLoader>();
            services.AddSingleton<ILogLevelStore, DorlaTor.Core.Logging.LogLevelStore>();
            services.AddForwardedSingleton<LogLevelService, SessionMonitoring.ISessionMonitor>();
            services.AddForwardedSingletonPair<UiSessionManager, ISvcToUiHub, ISvcToUiHubEx>();
            services.AddForwardedSingleton<UiCallbackProxy, IHolder<ISvcToUiCallbacks>>();

            // IPublicIpSvc is registered both here, as an alias of PublicIpService, and again
            // through AddForwardedSingleton on the next line. A single resolution returns the
            // later registration.
            services.AddSingleton<IPublicIpSvc>(provider => provider.GetService<PublicIpService>());
            services.AddForwardedSingleton<PublicIpService, IPublicIpSvc>();
            services.AddSingleton<IInterfaceRows, IpInterfaceTable>();

            // The same pairing as for the public IP service: an explicit alias first, then the
            // forwarded singleton registration for the same interface.
            services.AddSingleton<IStatisticsSvc>(provider => provider.GetService<StatisticsService>());
            services.AddForwardedSingleton<StatisticsService, IStatisticsSvc>();

            services.AddSingleton<IConfigSvc>(provider => provider.GetService<ConfigService>());
            services.AddForwardedSingleton<ConfigService, IConfigSvc>();

            // Each diagnostics and log type is registered once and exposed under one interface by
            // aliasing, so collectors and the archiver are shared across their consumers.
            services.AddSingleton<DiagnosticsCollector>();
            services.AddSingleton<DiagnosticCollectorBase>(provider => provider.GetService<DiagnosticsCollector>());
            services.AddSingleton<LogsCollector>();
            services.AddSingleton<IDiagnosticsCollector>(provider => provider.GetService<LogsCollector>());
            services.AddSingleton<LogArchiver>();
            services.AddSingleton<ITextUtilities>(provider => provider.GetService<LogArchiver>());
            services.AddSingleton<ILogsCollectionSvc>(provider => provider.GetService<LogsCollectionService>());
            services.AddForwardedSingleton<LogsCollectionService, ILogsCollectionSvc>();

            services.AddSingleton<SupportBrandingFlagBridge>();
            services.AddSingleton<StatisticsPageFlagBridge>();
            services.AddSingleton<SdpChannelCoordinator>();
            services.AddSingleton<NetworkRouteCache>();
            services.AddSingleton<SwgStartupService>();
            services.AddSingleton<TenantInfoManager>();
            services.AddSingleton<SsoConfigStore>();
            services.AddForwardedSingleton<SilentSsoConfigProvider, IConnectionInfoProvider>();
            services.AddForwardedSingleton<UserProfileManager, IProfileSyncTarget>();
            services.AddForwardedSingleton<NetworkInterfaceHelperWrapper, INetworkInterfaceHelper>();

            services.AddSingleton<OpenVpnClient>();
            services.AddSingleton<WireGuardTunnelController>();
            // TunnelServiceBase is the WireGuard tunnel controller instance, not a separate
            // object.
            services.AddSingleton<TunnelServiceBase>(provider => provider.GetRequiredService<WireGuardTunnelController>());
            services.AddSingleton<WireGuardConnection>();
            // Consumers that take IEnumerable<IVpnConnection> receive a
            // VpnServiceHost.ServiceSequence instance, not the container's usual list of every
            // IVpnConnection registration.
            services.AddSingleton<IEnumerable<IVpnConnection>, VpnServiceHost.ServiceSequence>();
            services.AddForwardedSingletonPair<VpnServiceHost, IVpnSvc, IVpnServiceHost>();

            services.AddForwardedSingleton<AgentUpdatesService, IAgentUpdatesSvc>();
            services.AddForwardedSingleton<UserProfileService, IUserProfileSvc>();
            services.AddForwardedSingleton<PowerNotifier, IPowerNotifications>();
            services.AddForwardedSingleton<HttpRequestFactory, IHttpTransport>();
            services.AddForwardedSingleton<FileSystemAdapter.FileSystemOperations, IFileStore>();

            // Additional session listeners. Enumerating ISessionListener yields them in
            // registration order, starting with the China connectivity manager and ending with the
            // trusted wired network service. A single GetService<ISessionListener> returns only
            // that last one. These entries use GetService, so an unregistered concrete type gives
            // a null entry instead of an exception.
            services.AddSingleton<ISessionListener>(provider => provider.GetService<DeviceSessionContext>());
            services.AddSingleton<ISessionListener>(provider => provider.GetService<VpnServiceHost>());
            services.AddSingleton<ISessionListener>(provider => provider.GetService<EventReportingService>());
            services.AddSingleton<ISessionListener>(provider => provider.GetService<AgentUpdatesService>());
            services.AddSingleton<ISessionListener>(provider => provider.GetService<WifiSvcHandler>());
            services.AddSingleton<ISessionListener>(provider => provider.GetService<VpnHostClient>());

            services.AddForwardedSingletonPair<LoginService, ILoginSvc, IUserSessionManager>();

            // The Lazy wrapper lets a consumer hold the SDP channel without forcing its
            // construction, or that of its dependencies, until Value is first read.
            services.AddSingleton<Lazy<ISdpChannel<SdpChannelState>>>(provider =>
            {
                return new Lazy<ISdpChannel<SdpChannelState>>(() => provider.GetRequiredService<ISdpChannel<SdpChannelState>>());
            });

            services.AddSingleton<TrustedNetworkMonitor>();

            // Each call to the delegate asks the profile manager for the current profile. Holders
            // of Func<UserProfile> see profile changes instead of a snapshot taken when they were
            // built.
            services.AddSingleton<Func<UserProfile>>(sp => () => sp.GetRequiredService<UserProfileManager>().GetCurrentUserProfile());

            services.AddSingleton<TrustedWiredNetworkService>();
            // The trusted wired network service is exposed as IEventRegistry and as a session
            // listener. GetRequiredService here makes the listener entry throw if the concrete
            // type is unregistered, unlike the GetService entries above.
            services.AddSingleton<IEventRegistry>(provider => provider.GetService<TrustedWiredNetworkService>());
            services.AddSingleton<ISessionListener>(provider => provider.GetRequiredService<TrustedWiredNetworkService>());

            services.AddSingleton<TrustedServerClient>();
            // NetworkSettingsStore is served by TrustedServerClient, so both names refer to one
            // object.
            services.AddSingleton<NetworkSettingsStore>(provider => provider.GetService<TrustedServerClient>());

            services.AddForwardedSingleton<WifiScannerService, IWifiScannerSvc>();
            services.AddSingleton<LanConnectivityMonitor>();
            services.AddForwardedSingleton<ConnectedSsidProvider, IIdentifiable>();
            services.AddForwardedSingleton<AutoLogoutService, ISessionTracker>();

            services.AddSingleton<IdleTimeProvider>();
            services.AddSingleton<IIdleTimeProvider>(provider => provider.GetService<IdleTimeProvider>());
            services.AddForwardedSingleton<IdleLogoutService, IWindowsServiceHost>();

            services.AddForwardedSingleton<ProcessExtensionsInstance, IProcessExtensions>();

            services.AddSingleton<InMemoryPreLoginStateStore>();
            services.AddForwardedSingleton<PreLoginManager, IClientSession>();
            services.AddForwardedSingleton<PreLoginTunnel, IVpnConnector>();
            services.AddSingleton<PreLoginService>();
            services.AddSingleton<PreLoginStateMachine>();
            // The pre-login state machine doubles as the PLAP activity notifier, and
            // SessionChangeNotifier is the registered session monitor.
            services.AddSingleton<IPlapActivityNotifier>(sp => sp.GetRequiredService<PreLoginStateMachine>());
            services.AddSingleton<SessionChangeNotifier>();
            services.AddSingleton<Sessions.Monitoring.ISessionMonitor>(sp => sp.GetRequiredService<SessionChangeNotifier>());

            services.AddForwardedSingleton<HttpClientWrapper, IHttpClientWrapper>();
            services.AddForwardedSingleton<Auth0TokenExchangeClient, IAuth0TokenExchangeClient>();
        }

        /// <summary>
        /// Shared helper for the callback proxy registrations above. It calls Create&lt;T&gt; on
        /// the container's single IpcCallbackProxyFactory. The factory is fetched with GetService,
        /// so this depends on the factory registration made earlier in ConfigureServices.
        /// </summary>
        internal static T CreateIpcCallbackProxy<T>(IServiceProvider provider)
        {
            return provider.GetService<IpcCallbackProxyFactory>().Create<T>();
        }
    }
}
