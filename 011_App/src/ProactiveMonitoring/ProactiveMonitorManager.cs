/*
 * Drives the native proactive-monitor library through the VPN service's state changes. It loads
 * and initializes the library, then configures it to probe a base target over the physical
 * interface. When both static routes could be pinned, it also probes a second target through the
 * tunnel. Configure, start, stop and route work all run under one async lock. Address changes
 * arrive through a debounced one-shot timer that reconfigures only the base path. Library events
 * become reporting events tagged with the current tunnel network, and on-demand measures are
 * counted so shutdown can wait for them before unloading the library.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using AgentConfiguration;
using LiveMeasurementParsing;
using NetworkChecks;
using Networking.Routes;
using Newtonsoft.Json;
using NLog;
using PerformanceConfiguration;
using pm.api;
using pm.api.constants;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.EventReporters;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Vpn;
using DorlaTor.Agent.Analytics;
using VpnControl;
using VpnService;

namespace ProactiveMonitoring
{
    /// <summary>
    /// Manages ProactiveMonitor library lifecycle.
    ///
    ///   Configure() — set network params.
    ///   Start()     — begin measurement.
    ///   Stop()      — pause measurement.
    ///
    /// Connect and reconnect use the same full cycle (measure both paths):
    ///   VPNConnected → route + Configure + Start
    /// A network address change while measuring the base path only reconfigures it.
    ///
    /// Disconnect uses base-only path:
    ///   VPNDisconnected → Configure(tunnelIf=0) + Start
    ///
    /// Other VPN service transitions stop measurements and remove PM routes.
    ///
    /// On-demand measurement (MeasureAsync) is a separate, transient one-shot: it
    /// runs a single bounded cycle and never perturbs the daemon.
    /// </summary>
    public class ProactiveMonitorManager : IVpnSvcCallback
    {
        #region Class Members

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private const string PmTag = "[PM]";
        /// <summary>
        /// InitializeAsync looks for this file in the executable's directory. If it is missing, the
        /// manager stays uninitialized and every later handler returns early.
        /// </summary>
        private const string PmDllName = "proactive-monitor.dll";
        /// <summary>
        /// Base-path target. It is sent as outTunnelIpAddress and pinned to the physical interface
        /// by AddStaticRoutes. ApplyPerformanceConfig only warns when the agent config names
        /// another address, so this constant is the value always used.
        /// </summary>
        private const string OutTunnelTarget = "1.0.0.1";
        /// <summary>
        /// Tunnel-path target. It is sent as inTunnelIpAddress and pinned to the tunnel interface
        /// by AddStaticRoutes. As with the base target, a differing agent-config value is only
        /// logged.
        /// </summary>
        private const string InTunnelTarget = "1.1.1.1";

        /// <summary>
        /// These defaults are serialized into every Configure call. ApplyPerformanceConfig
        /// overwrites them from agent config, and the new values reach the library only on the next
        /// ConfigureAsync.
        /// </summary>
        private int samplingInterval = 1_800_000;
        private int timeToStart = 300_000;
        private int icmpRequestCount = 5;
        private int tracertRequestCount = 20;
        private int icmpRequestTimeout = 1000;
        private int tracertRequestTimeout = 1000;
        private int tracertMaxHops = 30;
        private int tracertProbeInterval = 200;
        private int tracertThreshold = 100;
        /// <summary>
        /// ComputeOnDemandDeadline also reads the three diagnostics values, treating interval and
        /// timeout as milliseconds when it sizes the on-demand deadline.
        /// </summary>
        private int diagnosticsProbeCount = 5;
        private int diagnosticsProbeInterval = 100;
        private int diagnosticsProbeTimeout = 500;

        /// <summary>
        /// DateParseHandling.None keeps date-looking JSON strings as plain strings inside the
        /// deserialized dictionaries, so event values are forwarded in the form the library wrote
        /// them.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.None
        };

        /// <summary>
        /// Holds the bare file names (no directories) of four of the product's executables.
        /// ConfigureAsync passes them to the library as ownProcessNames.
        /// </summary>
        private static readonly string[] OwnProcessNames =
        {
            Path.GetFileName(DorlaTorProcess.ServiceExePath),
            Path.GetFileName(DorlaTorProcess.UiExePath),
            Path.GetFileName(DorlaTorProcess.VpnHostExePath),
            Path.GetFileName(DorlaTorProcess.HelperServiceExePath)
        };

        /// <summary>
        /// Serializes every lifecycle step: initialize, VPN state handling, configure, start, stop,
        /// route changes, agent config and shutdown. Methods documented as "caller must hold the
        /// lifecycle lock" assume it is already taken, because SemaphoreSlim is not reentrant.
        /// </summary>
        private readonly SemaphoreSlim _lifecycleLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards retryScheduled and every Change call on the debounce timer. It also guards the
        /// shuttingDown flag as ShutdownAsync sets it, so no timer rearm can slip in after shutdown
        /// begins.
        /// </summary>
        private readonly object timerLock = new object();
        /// <summary>
        /// Set while a non-forced retry is pending. Further non-forced requests are dropped until
        /// the timer fires or a forced request clears the flag.
        /// </summary>
        private bool retryScheduled;

        private readonly IEnumerable<IVpnConnection> connectionServices;
        private readonly IVpnServiceHost _vpnServiceHost;
        private readonly INetworkManager _networkManager;
        private readonly INetworkChecker _networkChecker;
        private readonly INetworkInterfaceHelper networkInterfaceHelper;
        private readonly YarkonEventReporter eventReporter;
        private readonly TimeProvider _timeProvider;
        /// <summary>
        /// A single one-shot timer shared by address-change debouncing and retry backoff. Each
        /// Change call replaces the pending due time rather than adding another firing.
        /// </summary>
        private readonly ITimer _networkChangeTimer;
        /// <summary>
        /// Injected for tests. When none is given, it defaults to
        /// NetworkInterface.GetIsNetworkAvailable, which GetPhysicalIfIndex consults before
        /// querying the default adapter.
        /// </summary>
        private readonly Func<bool> _isNetworkAvailable;

        /// <summary>
        /// Volatile because MeasureAsync reads it without the lifecycle lock, taking a local copy,
        /// while ShutdownAsync may set it to null under the lock.
        /// </summary>
        private volatile IPmApi Pm;
        /// <summary>
        /// Gates on-demand measures. Unlike Started, it is cleared before Pm.StopAsync is called,
        /// so MeasureAsync refuses new work while a stop is in progress.
        /// </summary>
        private volatile bool measuring;
        /// <summary>
        /// Counts on-demand measures currently inside the library. It is changed only with
        /// Interlocked and read with Volatile, and ShutdownAsync waits for it to reach zero before
        /// uninitializing.
        /// </summary>
        private int onDemandInFlight;
        /// <summary>
        /// Holds the last on-demand status as an int so WithStatus can swap it atomically and log
        /// only on a change.
        /// </summary>
        private int lastMeasurementStatus;
        private volatile bool Initialized;
        private volatile bool Started;
        private volatile bool shuttingDown;
        /// <summary>
        /// Set by the transitional handler and cleared by the Connected and Disconnected handlers.
        /// While it is true, CanReconfigure is false, so address-change retries do nothing during a
        /// VPN transition.
        /// </summary>
        private volatile bool RouterChangeDetected;
        /// <summary>
        /// Set when Pm.StopAsync throws. It lets StopCoreAsync try again even though Started was
        /// already cleared, and it makes NetworkChangeTaskAsync treat the engine as needing a stop
        /// before restarting.
        /// </summary>
        private volatile bool stopFailed;
        /// <summary>
        /// True only while the tunnel path has been set up. StartBasePathOnlyAsync resets it even
        /// during an active VPN session. It also decides, together with isStaticRoutesExists,
        /// whether both paths are measured.
        /// </summary>
        private volatile bool isConnectedToVPN;
        /// <summary>
        /// True from Connected handling until Disconnected handling, even when tunnel setup fell
        /// back to the base path. GetPhysicalIfIndex uses it to avoid the default-adapter fallback
        /// while a VPN is up.
        /// </summary>
        private volatile bool isInVPN;
        /// <summary>
        /// True only after AddStaticRoutes pinned both targets. RemoveStaticRoutes does nothing
        /// while it is false.
        /// </summary>
        private volatile bool isStaticRoutesExists;
        /// <summary>
        /// Records the physical interface index of the last successful configure.
        /// NetworkChangeTaskAsync compares a freshly resolved index against it to decide whether to
        /// restart.
        /// </summary>
        private int ResolvedBasePhysicalIfIndex;
        private int resolvedTunnelIfIndex;
        private IPAddress ResolvedTunnelRouteGateway;
        private string serverName;
        private string country;
        private string serverHostname;
        private string deviceId;
        private string tunnelNetworkId;
        private string tunnelNetworkName;

        /// <summary>
        /// Contains both probe targets, in bare form and with a /32 prefix length.
        /// </summary>
        public static readonly HashSet<string> ProbeAddresses = new HashSet<string>
        {
            "1.0.0.1", "1.0.0.1/32", "1.1.1.1", "1.1.1.1/32"
        };

        /// <summary>
        /// Debounce window after a network address change.
        /// </summary>
        private static readonly TimeSpan NetworkChangeDebounce = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Delay before a non-forced retry, used when a configure or start attempt fails or the
        /// physical interface is still unresolved.
        /// </summary>
        private static readonly TimeSpan RetryBackoff = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Bounds how long ShutdownAsync waits for on-demand measures. Polling every 50 ms, that is
        /// roughly 100 checks before giving up.
        /// </summary>
        private static readonly TimeSpan OnDemandDrainBudget = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan OnDemandDrainPoll = TimeSpan.FromMilliseconds(50);

        #endregion class members

        #region Constructor
        /// <summary>
        /// Only stores dependencies and creates the timer. Nothing runs until InitializeAsync. A
        /// null TimeProvider means the system clock.
        /// </summary>
        public ProactiveMonitorManager(
            IEnumerable<IVpnConnection> connectionServices,
            IVpnServiceHost vpnServiceHost,
            INetworkManager networkManager,
            INetworkChecker networkChecker,
            INetworkInterfaceHelper networkInterfaceHelper,
            YarkonEventReporter eventReporter,
            TimeProvider timer = null,
            Func<bool> networkAvailabilityCheck = null)
        {
            this.connectionServices = connectionServices;
            _vpnServiceHost = vpnServiceHost;
            _networkManager = networkManager;
            _networkChecker = networkChecker;
            this.networkInterfaceHelper = networkInterfaceHelper;
            this.eventReporter = eventReporter;
            _timeProvider = timer ?? TimeProvider.System;
            _isNetworkAvailable = networkAvailabilityCheck ?? NetworkInterface.GetIsNetworkAvailable;

            // The timer is created disarmed: both due time and period are infinite.
            // ScheduleDebouncedStart arms it later, and each arming fires once.
            _networkChangeTimer = _timeProvider.CreateTimer(this.OnDebouncedNetworkChange, null,
                Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }
        #endregion

        #region Initialization

        /// <summary>
        /// Loads and initializes the library, then starts measurement for the VPN state read at
        /// entry. The event handler and the VPN callback are registered only after a successful,
        /// first-time initialize. If the file is missing, initialization fails, or a second call is
        /// made, the method returns without registering anything.
        /// </summary>
        public async Task InitializeAsync()
        {
            bool registerCallbacks = false;
            VpnConnectionInfo networkInfo = await _vpnServiceHost.GetCurrentConnectionInfo();
            bool vpnConnected = networkInfo.ConnectionState == VPNConnectionState.Connected;
            // The physical index is looked up only when the VPN is not connected, and then the
            // state is read again. If the second read shows Connected, the looked-up index is
            // discarded and the Connected path is taken instead.
            int initialPhysicalIfIndex = vpnConnected ? -1 : GetPhysicalIfIndex();
            if (!vpnConnected)
            {
                networkInfo = await _vpnServiceHost.GetCurrentConnectionInfo();
                vpnConnected = networkInfo.ConnectionState == VPNConnectionState.Connected;
                if (vpnConnected)
                {
                    initialPhysicalIfIndex = -1;
                }
            }

            // The state reads above happen outside the lock. The Initialized check below is what
            // makes a second concurrent InitializeAsync a no-op.
            await _lifecycleLock.WaitAsync();
            try
            {
                if (Initialized)
                {
                    logger.Warn($"{PmTag} Already initialized");
                    return;
                }

                string pmDllPath = Path.Combine(DorlaTorProcess.ExeDir, PmDllName);
                if (!File.Exists(pmDllPath))
                {
                    logger.Warn($"{PmTag} {PmDllName} not found at {pmDllPath}. ProactiveMonitorManager will not start.");
                    return;
                }

                // Event handlers are attached before InitializeAsync on the library, so events
                // raised during its initialization are not missed. The failure branch detaches
                // them again before dropping the instance.
                Pm = new PmApi(DorlaTorProcess.ExeName, pmDllPath, null, LogManager.GetLogger("service.pm.api"));
                Pm.OnPmEvent += OnPmEvent;
                Pm.OnDebugLogMessage += OnPmDebugLogMessage;

                string initJson = JsonConvert.SerializeObject(new { nativeLibLogLevel = 0 });
                if (!await Pm.InitializeAsync(initJson))
                {
                    logger.Error($"{PmTag} Failed to initialize proactive-monitor library from {pmDllPath}");
                    Pm.OnPmEvent -= OnPmEvent;
                    Pm.OnDebugLogMessage -= OnPmDebugLogMessage;
                    (Pm as IDisposable)?.Dispose();
                    Pm = null;
                    return;
                }

                Initialized = true;
                logger.Info($"{PmTag} Initialized successfully from {pmDllPath}");

                // The state read before the lock decides the first start. A change that arrives
                // while the lock is held is picked up by the re-read after registration.
                isConnectedToVPN = vpnConnected;
                if (isConnectedToVPN)
                {
                    await this.HandleVPNConnected();
                }
                else
                {
                    // Here the index is either the looked-up value or -1. With -1, ConfigureAsync
                    // defers and StartCoreAsync returns false, and this method schedules no retry.
                    await StartCoreAsync(false, 0, initialPhysicalIfIndex);
                }

                registerCallbacks = true;
            }
            finally
            {
                _lifecycleLock.Release();
            }

            // Handlers are registered after the lock is released. Callback tasks that acquire the
            // lock themselves therefore start only once the initial start has finished.
            if (registerCallbacks)
            {
                NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;

                _vpnServiceHost.RegisterCallback(this);
                // A change between the state read above and this registration sent no callback,
                // so a state that differs now is delivered the same way.
                VpnConnectionInfo currentInfo = await _vpnServiceHost.GetCurrentConnectionInfo();
                if (currentInfo.ConnectionState != networkInfo.ConnectionState)
                    ((IVpnSvcCallback)this).OnConnectionStateChanged(currentInfo);
            }
        }

        #endregion

        #region Lifecycle

        /// <summary>
        /// Switches to dual-path measurement. It stops the engine, removes old routes, finds the
        /// tunnel adapter and its gateway, pins both targets, and restarts. Any lookup failure
        /// drops to StartBasePathOnlyAsync. A route failure instead restarts base-only but leaves
        /// isConnectedToVPN true, so address-change retries stay disabled.
        /// </summary>
        private async Task HandleVPNConnected()
        {
            if (!Initialized)
                return;

            logger.Info($"{PmTag} Handling VPN connected");
            RouterChangeDetected = false;
            // Set before any lookup so that GetPhysicalIfIndex, called from configure or retries,
            // returns -1 rather than querying the default adapter while the VPN is up.
            isInVPN = true;

            // The stop comes first so the library is not probing while its routes are removed and
            // re-added. A throwing stop propagates to the callback task and skips the rest.
            await this.StopCoreAsync();

            this.RemoveStaticRoutes();

            // This is the first connection service whose adapter reports Up. When none is found,
            // only the base path is measured.
            IVpnConnection vpnConnectionService = this.GetActiveConnectionService();
            if (vpnConnectionService is null)
            {
                await StartBasePathOnlyAsync("No active VPN connection service found");
                return;
            }

            INetworkAdapter interfaceAdapter = vpnConnectionService.GetVpnAdapter();
            if (interfaceAdapter is null || !NetworkInterfaceHelper.TryGetNetworkInterfaceIndex(interfaceAdapter, out int tunnelIfIndex))
            {
                await StartBasePathOnlyAsync("Could not find tunnel interface");
                return;
            }

            logger.Info($"{PmTag} Tunnel NIC: Name='{interfaceAdapter.Name}', Desc='{interfaceAdapter.Description}', " +
                $"Type={interfaceAdapter.InterfaceType}, Status={interfaceAdapter.OperationalStatus}, IfIndex={tunnelIfIndex}");

            IPAddress resolvedTunnelRouteGateway;
            try
            {
                // A throw is treated like a null gateway, so a lookup failure also ends in
                // base-only measurement.
                resolvedTunnelRouteGateway = GetGatewayFromNetworkInterface(interfaceAdapter);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, $"{PmTag} Error resolving tunnel route gateway IP");
                resolvedTunnelRouteGateway = null;
            }

            if (resolvedTunnelRouteGateway == null)
            {
                await StartBasePathOnlyAsync("Could not resolve tunnel gateway IP");
                return;
            }

            // These values are published only once a gateway was found. The server and account
            // fields below feed tunnel latency events.
            resolvedTunnelIfIndex = tunnelIfIndex;
            ResolvedTunnelRouteGateway = resolvedTunnelRouteGateway;
            // The value returned by _networkManager.GetMtu() is stored as the physical interface
            // index. The same call supplies the index in AddStaticRoutes and
            // StartBasePathOnlyAsync.
            ResolvedBasePhysicalIfIndex = _networkManager.GetMtu();
            serverName = vpnConnectionService.GetDeviceIdentifier();
            country = vpnConnectionService.GetGatewayCountryCode();
            serverHostname = vpnConnectionService.GetGatewayPublicIp();
            deviceId = vpnConnectionService.GetAccountName();
            VPNConfigBase vpnConfig = vpnConnectionService.GetVpnConfig();
            tunnelNetworkId = vpnConfig?.NetworkId;
            tunnelNetworkName = vpnConfig?.NetworkName;
            isConnectedToVPN = true;

            logger.Info($"{PmTag} tunnelIf={tunnelIfIndex}, tunnelGw={resolvedTunnelRouteGateway}, physicalIf={ResolvedBasePhysicalIfIndex}");

            this.AddStaticRoutes(resolvedTunnelRouteGateway, tunnelIfIndex);

            // AddStaticRoutes reports its outcome only through isStaticRoutesExists, so the flag
            // is read right after the call to choose the path.
            if (!isStaticRoutesExists)
            {
                logger.Warn($"{PmTag} PM static routes were not added; measuring base path only while VPN stays connected.");
                await StartCoreAsync(false, 0, ResolvedBasePhysicalIfIndex);
                return;
            }
            await StartCoreAsync(true, tunnelIfIndex, ResolvedBasePhysicalIfIndex);
        }

        /// <summary>
        /// Returns to base-only measurement after a disconnect. It is skipped when the manager
        /// already believes it is disconnected and running, so a repeated Disconnected callback
        /// does not restart the engine.
        /// </summary>
        private async Task HandleVPNDisconnected()
        {
            if (!Initialized)
                return;

            if (!isConnectedToVPN && Started)
            {
                logger.Trace($"{PmTag} Already in disconnected state and running — skipping");
                return;
            }

            logger.Info($"{PmTag} Handling VPN disconnected");
            RouterChangeDetected = false;
            isConnectedToVPN = false;
            // isInVPN is cleared before StartCoreAsync. With index 0, ConfigureAsync calls
            // GetPhysicalIfIndex, which can now fall back to the default adapter.
            isInVPN = false;
            ClearTunnelNetwork();

            await this.StopCoreAsync();

            this.RemoveStaticRoutes();
            // Index 0 asks ConfigureAsync to resolve the physical interface itself. If that fails,
            // the start returns false and this handler does not retry.
            await StartCoreAsync(false, 0, 0); // Base-only
        }

        /// <summary>
        /// Handles every state other than Connected and Disconnected, including the default value
        /// produced from null callback args. It only stops and unpins, and leaves measurement
        /// stopped until a Connected or Disconnected callback arrives.
        /// </summary>
        private async Task HandleVPNTransitional()
        {
            if (!Initialized)
                return;

            logger.Info($"{PmTag} Handling transitional state — stopping measurements and removing PM routes");
            // Setting this blocks NetworkChangeTaskAsync through CanReconfigure, so an address
            // change during the transition cannot restart base measurement.
            RouterChangeDetected = true;
            ClearTunnelNetwork();

            await this.StopCoreAsync();

            this.RemoveStaticRoutes();
        }

        /// <summary>
        /// Only the tunnel network id and name are cleared. Base latency and OS metric events are
        /// tagged with these, so events after a disconnect carry nulls.
        /// </summary>
        private void ClearTunnelNetwork()
        {
            tunnelNetworkId = null;
            tunnelNetworkName = null;
        }

        /// <summary>
        /// Configure the library. Caller must hold the lifecycle lock.
        /// </summary>
        private async Task<bool> ConfigureAsync(bool measureBothPaths, int tunnelIfIndex = 0, int physicalIfIndex = 0)
        {
            if (!Initialized || Pm == null)
                return false;

            // Index 0 means "resolve now". A negative value passed by a caller means "already
            // known to be unresolved" and skips the lookup. Example: StartBasePathOnlyAsync passes
            // -1 when GetMtu returns 0, and configure is deferred.
            if (physicalIfIndex == 0) { physicalIfIndex = this.GetPhysicalIfIndex(); }

            if (physicalIfIndex <= 0)
            {
                logger.Warn($"{PmTag} Physical interface not yet resolved (index={physicalIfIndex}). Deferring configure.");
                return false;
            }

            // When only the base path is measured, the tunnel index is forced to 0 and
            // bothRoutesExists is false, whatever tunnelIfIndex holds.
            string configJson = JsonConvert.SerializeObject(new
            {
                outTunnelIpAddress = OutTunnelTarget,
                inTunnelIpAddress = InTunnelTarget,
                outTunnelInterfaceIndex = physicalIfIndex,
                inTunnelInterfaceIndex = measureBothPaths ? tunnelIfIndex : 0,
                bothRoutesExists = measureBothPaths,
                samplingInterval = this.samplingInterval,
                timeToStart = this.timeToStart,
                icmpRequestCount = this.icmpRequestCount,
                tracertRequestCount = this.tracertRequestCount,
                icmpRequestTimeout = this.icmpRequestTimeout,
                tracertRequestTimeout = this.tracertRequestTimeout,
                tracertMaxHops = this.tracertMaxHops,
                tracertProbeInterval = this.tracertProbeInterval,
                tracertThreshold = this.tracertThreshold,
                ownProcessNames = OwnProcessNames,
                diagnostics = new
                {
                    probeCount = this.diagnosticsProbeCount,
                    probeInterval = this.diagnosticsProbeInterval,
                    probeTimeout = this.diagnosticsProbeTimeout
                }
            });

            logger.Info($"{PmTag} Configure: {configJson}");
            // A false result leaves ResolvedBasePhysicalIfIndex unchanged, so the next address
            // change still compares against the last index the library accepted.
            if (!await Pm.ConfigureAsync(configJson))
            {
                logger.Error($"{PmTag} Configure failed");
                return false;
            }

            ResolvedBasePhysicalIfIndex = physicalIfIndex;
            return true;
        }

        /// <summary>
        /// Shared start sequence. Caller must hold the lifecycle lock.
        /// </summary>
        private async Task<bool> StartCoreAsync(bool measureBothPaths, int tunnelIfIndex = 0, int physicalIfIndex = 0)
        {
            // A false result from configure means the library was not started. Started and
            // measuring keep whatever StopCoreAsync left, which is false.
            if (!await ConfigureAsync(measureBothPaths, tunnelIfIndex, physicalIfIndex))
            { return false; }

            if (!await Pm.StartAsync())
            {
                logger.Error($"{PmTag} Start failed");
                return false;
            }

            logger.Info($"{PmTag} Started (tunnelConnected={measureBothPaths})");
            // Both flags are set only after the library confirms the start. On-demand measures are
            // accepted from this point.
            Started = true;
            measuring = true;
            return true;
        }

        /// <summary>
        /// Stop the library. Caller must hold the lifecycle lock.
        /// </summary>
        private async Task StopCoreAsync()
        {
            // Stops the library when it is running, or when a previous stop threw. Started is
            // cleared in every case, and stopFailed records whether the library still needs a
            // stop. The exception from a failed stop is rethrown to the caller.
            if ((!Started && !stopFailed) || Pm == null)
                return;

            // Cleared before awaiting StopAsync, so MeasureAsync rejects calls that arrive during
            // the stop.
            measuring = false;
            logger.Info($"{PmTag} Stopping measurements");
            try
            {
                await Pm.StopAsync();
                stopFailed = false;
            }
            catch
            {
                stopFailed = true;
                throw;
            }
            finally
            {
                Started = false;
            }
        }

        /// <summary>
        /// Resolves the physical interface index in this order: the network manager's value if
        /// positive; -1 while in VPN; -1 when no network is available; otherwise the third item of
        /// the default adapter information. A throw from the adapter query also yields -1. Callers
        /// treat any value of zero or below as unresolved.
        /// </summary>
        internal int GetPhysicalIfIndex()
        {
            int ifIndex = _networkManager.GetMtu();
            if (ifIndex > 0)
            {
                return ifIndex;
            }

            // During a VPN session the default adapter is not consulted, so the manager waits for
            // the network manager to report an index.
            if (isInVPN)
            {
                return -1;
            }

            if (!_isNetworkAvailable())
            {
                logger.Trace($"{PmTag} No network available; skipping the default adapter query.");
                return -1;
            }

            try
            {
                return networkInterfaceHelper.GetDefaultAdapterInformation().Item3;
            }
            catch (Exception ex)
            {
                logger.Warn(ex, $"{PmTag} Failed to resolve the default adapter");
                return -1;
            }
        }

        /// <summary>
        /// Polls the in-flight counter until it reaches zero or the 5 s budget passes. It returns
        /// false on timeout so ShutdownAsync can keep the library loaded instead of unloading it
        /// under a running measure.
        /// </summary>
        private async Task<bool> WaitForOnDemandQuiescentAsync()
        {
            var deadline = DateTime.UtcNow + OnDemandDrainBudget;
            while (Volatile.Read(ref onDemandInFlight) > 0)
            {
                if (DateTime.UtcNow >= deadline)
                {
                    logger.Warn($"{PmTag} Drain timed out with {Volatile.Read(ref onDemandInFlight)} measure(s) still in flight");
                    return false;
                }

                await Task.Delay(OnDemandDrainPoll);
            }

            return true;
        }

        /// <summary>
        /// The fallback used when tunnel setup fails during Connected handling. It clears
        /// isConnectedToVPN and the tunnel network, so address-change retries are allowed again. It
        /// then starts base-only and schedules a backoff retry if the start fails.
        /// </summary>
        private async Task StartBasePathOnlyAsync(string reason)
        {
            logger.Warn($"{PmTag} {reason}. Starting base-only measurements.");
            isConnectedToVPN = false;
            ClearTunnelNetwork();
            int basePhysicalIfIndex = _networkManager.GetMtu();
            // Any non-positive value becomes -1 rather than 0, so ConfigureAsync does not run
            // GetPhysicalIfIndex. Since isInVPN is still true, that lookup would return -1 anyway.
            int resolvedBasePhysicalIfIndex = basePhysicalIfIndex > 0 ? basePhysicalIfIndex : -1;
            bool started = await StartCoreAsync(false, 0, resolvedBasePhysicalIfIndex);
            if (!started)
            {
                // This retry is non-forced, so it does not replace a retry that is already
                // pending.
                this.ScheduleDebouncedStart(RetryBackoff, false);
            }
        }

        /// <summary>
        /// Address-change reconfiguration applies only to the base-only state outside VPN
        /// transitions. While the tunnel path is set up, or before initialize or after shutdown, it
        /// returns false.
        /// </summary>
        private bool CanReconfigure()
        {
            return Initialized && !shuttingDown && !isConnectedToVPN && !RouterChangeDetected && Pm != null;
        }

        /// <summary>
        /// Runs when the debounce timer fires. It resolves the physical index and, under the
        /// lifecycle lock, restarts base-only measurement when the index changed or the engine is
        /// not running. An unresolved index, a failed start, or an exception schedules a non-forced
        /// retry after RetryBackoff.
        /// </summary>
        private async Task NetworkChangeTaskAsync()
        {
            bool retry = false;
            try
            {
                // This first check happens without the lock, avoiding an index lookup when nothing
                // may change. It is repeated under the lock because a VPN callback can change the
                // state in between.
                if (!CanReconfigure())
                    return;

                int newPhysicalIfIndex = this.GetPhysicalIfIndex();
                if (newPhysicalIfIndex <= 0)
                {
                    logger.Trace($"{PmTag} Network address change: physical interface still " +
                        $"unresolved (index={newPhysicalIfIndex}).");
                    retry = true;
                    return;
                }

                // The index was resolved before the lock was taken. If the lock wait was long, the
                // index used below may be older than the one just checked.
                await _lifecycleLock.WaitAsync();
                try
                {
                    if (!CanReconfigure())
                        return;

                    // Example: the engine is running on index 12 and the new lookup also gives 12,
                    // so nothing happens. With 15, the engine is stopped and restarted on 15.
                    if (Started && !stopFailed && newPhysicalIfIndex == ResolvedBasePhysicalIfIndex)
                        return;

                    // The stop happens only when something may still be running. A stop that
                    // throws is caught below, logged, and turned into a retry.
                    if (Started || stopFailed)
                    {
                        logger.Info($"{PmTag} Physical interface changed " +
                            $"({ResolvedBasePhysicalIfIndex} -> {newPhysicalIfIndex}); reconfiguring");
                        await StopCoreAsync();
                    }

                    bool started = await StartCoreAsync(false, 0, newPhysicalIfIndex);
                    retry = !started;
                }
                finally
                {
                    _lifecycleLock.Release();
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, $"{PmTag} Configure/start retry after a network address change failed");
                retry = true;
            }
            finally
            {
                // The retry is scheduled in finally, so each exit path that set retry (unresolved
                // index, failed start or exception) arms the timer again.
                if (retry)
                {
                    this.ScheduleDebouncedStart(RetryBackoff, false);
                }
            }
        }

        /// <summary>
        /// Each address change is forced, so it resets the debounce window to 2 s. A burst of
        /// changes produces one run, 2 s after the last.
        /// </summary>
        private void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            ScheduleImmediateProbe();
        }

        internal void ScheduleImmediateProbe()
        {
            ScheduleDebouncedStart(NetworkChangeDebounce, true);
        }

        /// <summary>
        /// Arms the shared one-shot timer. Forced requests always rearm it and clear any
        /// pending-retry mark. Non-forced requests arm it only when no retry is pending and then
        /// mark one. Once shutdown has begun, nothing is armed.
        /// </summary>
        private void ScheduleDebouncedStart(TimeSpan delay, bool force)
        {
            lock (timerLock)
            {
                if (shuttingDown)
                    return;

                if (force)
                {
                    retryScheduled = false;
                }
                else
                {
                    // Example: two failures in a row each call with force false. The first arms
                    // the 1 s timer; the second sees retryScheduled and returns, so only one retry
                    // runs.
                    if (retryScheduled)
                        return;

                    retryScheduled = true;
                }

                _networkChangeTimer.Change(delay, Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// The timer callback clears the pending mark before starting the work. A failure inside
        /// NetworkChangeTaskAsync can then schedule the next retry.
        /// </summary>
        private void OnDebouncedNetworkChange(object state)
        {
            lock (timerLock)
            {
                retryScheduled = false;
            }

            // Fire and forget on the thread pool. NetworkChangeTaskAsync catches its own
            // exceptions and turns them into retries.
            _ = Task.Run(() => NetworkChangeTaskAsync());
        }

        #endregion

        #region Agent Configuration

        /// <summary>
        /// Stores new tuning values under the lifecycle lock. If the engine is running, it sends a
        /// new configure for the current path choice. Otherwise the values wait for the next start.
        /// </summary>
        public async Task ApplyConfigAsync(AgentConfig config)
        {
            if (config?.LatencyAndPerformance == null)
            {
                logger.Warn($"{PmTag} Agent config has no latency-and-performance section");
                return;
            }

            await _lifecycleLock.WaitAsync();
            try
            {
                ApplyPerformanceConfig(config.LatencyAndPerformance);
                // Before initialize or while stopped, values are only stored. Later calls to
                // StartCoreAsync serialize the updated fields.
                if (!Initialized || !Started || Pm == null)
                {
                    logger.Info($"{PmTag} Agent config stored; will be used on next Configure");
                    return;
                }

                // The both-path choice is rebuilt from the same two flags used at start. Index 0
                // makes ConfigureAsync look up the physical interface again.
                bool measureBothPaths = isConnectedToVPN && isStaticRoutesExists;
                await ConfigureAsync(measureBothPaths, resolvedTunnelIfIndex, 0);
                logger.Info($"{PmTag} Re-configured DLL; new values apply after current measurement loop");
            }
            finally
            {
                _lifecycleLock.Release();
            }
        }

        /// <summary>
        /// Copies each value that is present in the config onto the matching field. Absent values
        /// keep their current setting. Four values are clamped: tracert threshold at least 0, probe
        /// count at least 1, probe interval at least 50 and probe timeout at least 100. Example:
        /// probe interval 20 becomes 50, while 200 stays 200.
        /// </summary>
        private void ApplyPerformanceConfig(PerformanceConfig config)
        {
            // Target address overrides are only logged. The routes in AddStaticRoutes are pinned
            // to the fixed constants, so the targets cannot change here.
            if (!string.IsNullOrEmpty(config.OutTunnelIpAddress) && config.OutTunnelIpAddress != OutTunnelTarget)
            {
                logger.Warn($"{PmTag} out-tunnel-ip-address override not supported (routing): {config.OutTunnelIpAddress}");
            }
            if (!string.IsNullOrEmpty(config.InTunnelIpAddress) && config.InTunnelIpAddress != InTunnelTarget)
            {
                logger.Warn($"{PmTag} in-tunnel-ip-address override not supported (routing): {config.InTunnelIpAddress}");
            }
            if (config.SamplingInterval.HasValue)
            {
                samplingInterval = config.SamplingInterval.Value;
            }
            if (config.TimeToStart.HasValue)
            {
                timeToStart = config.TimeToStart.Value;
            }
            if (config.IcmpRequestCount.HasValue)
            {
                icmpRequestCount = config.IcmpRequestCount.Value;
            }
            if (config.TracertRequestCount.HasValue)
            {
                tracertRequestCount = config.TracertRequestCount.Value;
            }
            if (config.IcmpRequestTimeout.HasValue)
            {
                icmpRequestTimeout = config.IcmpRequestTimeout.Value;
            }
            if (config.TracertRequestTimeout.HasValue)
            {
                tracertRequestTimeout = config.TracertRequestTimeout.Value;
            }
            if (config.TracertMaxHops.HasValue)
            {
                tracertMaxHops = config.TracertMaxHops.Value;
            }
            if (config.TracertProbeInterval.HasValue)
            {
                tracertProbeInterval = config.TracertProbeInterval.Value;
            }
            if (config.TracertThreshold.HasValue)
            {
                tracertThreshold = Math.Max(0, config.TracertThreshold.Value);
            }
            if (config.DiagnosticsProbeCount.HasValue)
            {
                diagnosticsProbeCount = Math.Max(1, config.DiagnosticsProbeCount.Value);
            }
            if (config.DiagnosticsProbeInterval.HasValue)
            {
                diagnosticsProbeInterval = Math.Max(50, config.DiagnosticsProbeInterval.Value);
            }
            if (config.DiagnosticsProbeTimeout.HasValue)
            {
                diagnosticsProbeTimeout = Math.Max(100, config.DiagnosticsProbeTimeout.Value);
            }
        }

        #endregion

        #region IVpnSvcCallback Implementation

        /// <summary>
        /// The VPN service callback. The state is captured at once, and the handling is queued on
        /// the thread pool behind the lifecycle lock, so the caller is not blocked. Exceptions from
        /// the handlers are logged, and the lock is always released.
        /// </summary>
        void IVpnSvcCallback.OnConnectionStateChanged(VpnConnectionInfo args)
        {
            VPNConnectionState newState = args?.ConnectionState ?? default;
            _ = Task.Run(async () =>
            {
                await _lifecycleLock.WaitAsync();
                try
                {
                    // Before initialization only the connected flag is recorded. InitializeAsync
                    // overwrites it from its own state read and re-checks the state after
                    // registration.
                    if (!Initialized || Pm == null)
                    {
                        isConnectedToVPN = newState == VPNConnectionState.Connected;
                        return;
                    }

                    switch (newState)
                    {
                        case VPNConnectionState.Connected:
                            await HandleVPNConnected();
                            break;
                        case VPNConnectionState.Disconnected:
                            await HandleVPNDisconnected();
                            break;
                        default:
                            await HandleVPNTransitional();
                            break;
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"{PmTag} Error in lifecycle operation");
                }
                finally
                {
                    _lifecycleLock.Release();
                }
            });
        }

        /// <summary>
        /// The remaining callback notifications are accepted and ignored.
        /// </summary>
        void IVpnSvcCallback.OnConnectionError(ConnectionErrorType type) { }

        void IVpnSvcCallback.OnVpnNetworksChanged(OnVpnNetworksChangedArgs args) { }

        void IVpnSvcCallback.OnDeferredVpnNetworkRemoval(OnDeferredVpnNetworkRemovalArgs args) { }

        #endregion

        #region Shutdown

        /// <summary>
        /// Stops the timer and unhooks the notification sources first, then stops measurement,
        /// removes routes and waits for on-demand measures under the lifecycle lock. The library is
        /// uninitialized and released only if the drain finished. Otherwise Pm and Initialized stay
        /// set, so a later ShutdownAsync can try the drain again.
        /// </summary>
        public async Task ShutdownAsync()
        {
            // shuttingDown is set under timerLock, so any later ScheduleDebouncedStart sees it and
            // returns. The timer is therefore never rearmed after the Dispose below.
            lock (timerLock)
            {
                shuttingDown = true;
                _networkChangeTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            }

            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            _networkChangeTimer.Dispose();
            _vpnServiceHost.UnregisterCallback(this);

            await _lifecycleLock.WaitAsync();
            try
            {
                if (!Initialized || Pm == null)
                    return;

                logger.Info($"{PmTag} Shutting down");
                // Cleared before the stop so that MeasureAsync's second check of measuring refuses
                // new measures. Only measures already counted remain for the drain to wait on.
                measuring = false;

                await this.StopCoreAsync();
                this.RemoveStaticRoutes();

                // Event handlers are detached whether or not the drain succeeded, so a library
                // left loaded no longer reports through this manager.
                bool drained = await WaitForOnDemandQuiescentAsync();
                Pm.OnPmEvent -= OnPmEvent;
                Pm.OnDebugLogMessage -= OnPmDebugLogMessage;

                if (drained)
                {
                    await Pm.UninitializeAsync();
                    (Pm as IDisposable)?.Dispose();
                    Initialized = false;
                    Pm = null;
                }
                else
                {
                    logger.Error($"{PmTag} Skipping uninitialize and dispose: measures still in flight " +
                        "after the drain budget. The library stays loaded and this manager will not " +
                        "serve again until a later shutdown drains it.");
                }

                // These are reset even when the drain timed out. RemoveStaticRoutes has already
                // cleared the route flag when routes existed.
                Started = false;
                isStaticRoutesExists = false;
                logger.Info($"{PmTag} Shut down complete");
            }
            finally
            {
                _lifecycleLock.Release();
            }
        }

        #endregion

        #region PM Library Events - Latency & Performance

        /// <summary>
        /// Dispatches library events by id. Latency results and OS metrics are turned into
        /// reporting events. Measurement errors and unknown ids are only logged.
        /// </summary>
        private void OnPmEvent(Guid eventId, string message)
        {
            if (eventId == EventIds.PM_LATENCY_RESULT)
            {
                logger.Info($"{PmTag} EVENT PM_LATENCY_RESULT: " + message);
                HandleLatencyEvent(message);
            }
            else if (eventId == EventIds.PM_OS_METRICS)
            {
                logger.Info($"{PmTag} EVENT PM_OS_METRICS: " + message);
                HandleOsMetricsEvent(message);
            }
            else if (eventId == EventIds.PM_MEASUREMENT_ERROR)
            {
                logger.Warn($"{PmTag} EVENT PM_MEASUREMENT_ERROR: " + message);
            }
            else
            {
                logger.Warn($"{PmTag} UNKNOWN EVENT [{eventId}]: {message}");
            }
        }

        /// <summary>
        /// Parses a latency result into a dictionary and removes measurementType, so the reporting
        /// event does not carry it. It then builds an out-tunnel event for base results or an
        /// in-tunnel event with the current server details for tunnel results. Parse or report
        /// failures are logged and the event is dropped.
        /// </summary>
        private void HandleLatencyEvent(string message)
        {
            try
            {
                var resultData = JsonConvert.DeserializeObject<Dictionary<string, object>>(message, JsonSettings);

                if (resultData == null)
                return;

                string measurementType;
                if (resultData.TryGetValue("measurementType", out var measurementTypeValue))
                    measurementType = measurementTypeValue?.ToString();
                else
                    measurementType = null;

                resultData.Remove("measurementType");
                // Parsing ignores case and also accepts numeric strings. For example, "tunnel" and
                // "1" both map to Tunnel, while "5" parses to an undefined value and falls to the
                // default case below. A missing or null type fails the parse.
                if (!Enum.TryParse<LatencyMeasurementKind>(measurementType, true, out var measurementTypeKind))
                {
                    logger.Warn($"{PmTag} Unknown measurement type: '" + measurementType + "'. Skipping latency event.");
                    return;
                }

                ReportingEvent reportEvent;
                switch (measurementTypeKind)
                {
                    case LatencyMeasurementKind.Base:
                        {
                            reportEvent = ReportingEventV2.BuildPmLatencyOutTunnelEvent(
                                DateTime.UtcNow,
                                resultData,
                                tunnelNetworkId,
                                tunnelNetworkName);
                        }

                        break;
                    case LatencyMeasurementKind.Tunnel:
                        {
                            reportEvent = ReportingEventV2.BuildPmLatencyInTunnelEvent(
                                DateTime.UtcNow,
                                resultData,
                                serverName,
                                country,
                                serverHostname,
                                deviceId,
                                tunnelNetworkId,
                                tunnelNetworkName);
                        }
                        break;
                    // This is reached for numeric strings that parse to undefined values, as
                    // described above.
                    default:
                        logger.Warn($"{PmTag} Unhandled measurement type: {measurementTypeKind}. Skipping latency event.");
                        return;
                }

                eventReporter.ReportEvent(reportEvent);
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{PmTag} Error reporting latency event");
            }
        }

        /// <summary>
        /// Like the latency handler, but with no type field. Every parsed metrics dictionary
        /// becomes one OS performance event tagged with the current tunnel network.
        /// </summary>
        private void HandleOsMetricsEvent(string message)
        {
            try
            {
                var metricsData = JsonConvert.DeserializeObject<Dictionary<string, object>>(message, JsonSettings);
                if (metricsData == null) { return; }
                ReportingEvent reportEvent = ReportingEventV2.BuildPmOsPerfMetricsEvent(
                    DateTime.UtcNow,
                    metricsData,
                    tunnelNetworkId,
                    tunnelNetworkName);
                eventReporter.ReportEvent(reportEvent);
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{PmTag} Error reporting OS metrics event");
            }
        }

        /// <summary>
        /// Maps library log severities onto this logger. Errors and warnings keep their level,
        /// while Info and all other severities go to Trace.
        /// </summary>
        private void OnPmDebugLogMessage(LogSeverity severity, string message)
        {
            switch (severity)
            {
                case LogSeverity.Error:
                    logger.Error($"{PmTag} DLL: " + message);
                    break;
                case LogSeverity.Warning:
                    logger.Warn($"{PmTag} DLL: " + message);
                    break;
                case LogSeverity.Info:
                    logger.Trace($"{PmTag} DLL: " + message);
                    break;
                default:
                    logger.Trace($"{PmTag} DLL: " + message);
                    break;
            }
        }

        #endregion

        /// <summary>
        /// Returns null when the adapter has neither a usable IPv4 gateway nor an IPv4 address.
        /// HandleVPNConnected then falls back to base-only measurement.
        /// </summary>
        private IPAddress GetGatewayFromNetworkInterface(INetworkAdapter networkInterface)
        {
            // Try to get the first meaningful gateway from the network interface.
            // If no gateway is available, use the first meaningful unicast address.
            IPAddress tunnelRouteGateway = NetworkInterfaceHelper.GetGatewayAddresses(networkInterface,
                AddressFamily.InterNetwork).FirstOrDefault(ip => !IPAddress.Any.Equals(ip));
            if (tunnelRouteGateway != null)
            {
                logger.Trace($"{PmTag} Tunnel adapter gateway: {tunnelRouteGateway}");
                return tunnelRouteGateway;
            }

            // No gateway available; use the tunnel interface IP address for routing.
            IPAddress tunnelInterfaceIpAddress = NetworkInterfaceHelper.GetIpv4Address(networkInterface);
            if (tunnelInterfaceIpAddress != null)
            {
                logger.Trace($"{PmTag} Tunnel adapter unicast IP (used as gateway): {tunnelInterfaceIpAddress}");
            }

            return tunnelInterfaceIpAddress;
        }

        /// <summary>
        /// Walks the services in enumeration order and returns the first whose adapter reports Up.
        /// A service that throws is logged at Trace and skipped, and null means none qualified.
        /// </summary>
        private IVpnConnection GetActiveConnectionService()
        {
            foreach (var conn in connectionServices)
            {
                try
                {
                    var netInterface = conn.GetVpnAdapter();
                    if (netInterface is null)
                    {
                        continue;
                    }

                    if (netInterface.OperationalStatus == OperationalStatus.Up)
                    {
                        logger.Trace($"{PmTag} Found active connection service: {conn.GetType().Name}, NIC='{netInterface.Name}'");
                        return conn;
                    }
                }
                catch (Exception ex)
                {
                    logger.Trace(ex, $"{PmTag} Error checking VPN connection service " + conn.GetType().Name);
                }
            }

            return null;
        }

        /// <summary>
        /// Runs one on-demand measurement and maps every outcome to a LiveMeasurementDto status
        /// instead of throwing. Argument, running-state and library checks come before the library
        /// call. The in-flight counter brackets everything after Pm is read, so ShutdownAsync's
        /// drain covers the library call.
        /// </summary>
        public async Task<LiveMeasurementDto> MeasureAsync(LiveDataKinds kinds, CancellationToken cancellationToken)
        {
            if (kinds == LiveDataKinds.None)
            {
                return BuildMeasurement(LiveMeasurementStatus.InvalidRequest, "no data kinds requested");
            }

            // This first check avoids touching the counter when the engine is plainly stopped.
            if (!measuring)
            {
                return BuildMeasurement(LiveMeasurementStatus.NotRunning, "engine not running");
            }

            // Pm is copied to a local so that a concurrent shutdown setting the field to null
            // cannot affect this call.
            IPmApi api = Pm;
            if (api is null)
            {
                return BuildMeasurement(LiveMeasurementStatus.NotRunning, "library not loaded");
            }

            // The count is raised before measuring is checked again. A measure that passes the
            // second check is therefore already counted when ShutdownAsync, which clears measuring
            // first, starts its drain.
            Interlocked.Increment(ref onDemandInFlight);
            try
            {
                if (!measuring)
                {
                    return BuildMeasurement(LiveMeasurementStatus.NotRunning, "engine stopped while entering");
                }

                // SupportsOnDemand is read inside the try, so a throw from it is mapped to
                // NotRunning by the catch below.
                if (!api.SupportsOnDemand)
                {
                    return BuildMeasurement(LiveMeasurementStatus.Unsupported, "loaded library has no on-demand interface");
                }

                return await MeasureThroughLibraryAsync(api, kinds, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, $"{PmTag} Measure({kinds}) failed entering the library");
                return BuildMeasurement(LiveMeasurementStatus.NotRunning, "library rejected the call");
            }
            finally
            {
                Interlocked.Decrement(ref onDemandInFlight);
            }
        }

        /// <summary>
        /// Bounds the library call by a computed deadline linked to the caller's token. The parsed
        /// result, or a status derived from the cancellation source or library error code, goes
        /// through WithStatus.
        /// </summary>
        private async Task<LiveMeasurementDto> MeasureThroughLibraryAsync(
            IPmApi api, LiveDataKinds kinds, CancellationToken cancellationToken)
        {
            TimeSpan deadline = ComputeOnDemandDeadline(kinds);

            // The linked source cancels on either the caller's token or the deadline. The checks
            // below tell the two apart.
            using var cycle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cycle.CancelAfter(deadline);

            try
            {
                string json = await api.MeasureAsync(MapKindsToFlags(kinds), cycle.Token);
                // The parser's own status is used as the detail text, so WithStatus logs the
                // status name when it changes.
                LiveMeasurementDto measurement = LiveMeasurementParser.Measure2(json, kinds);
                return WithStatus(measurement, measurement.Status.ToString());
            }
            catch (OperationCanceledException)
            {
                // Caller cancellation is checked first. If the caller cancelled just as the
                // deadline expired, the result is NotRunning rather than TimedOut.
                if (cancellationToken.IsCancellationRequested)
                {
                    return BuildMeasurement(LiveMeasurementStatus.NotRunning, "caller cancelled");
                }
                if (cycle.IsCancellationRequested)
                {
                    return BuildMeasurement(
                        LiveMeasurementStatus.TimedOut,
                        $"deadline {deadline.TotalMilliseconds:F0}ms expired");
                }
                // A cancellation with neither token set came from inside the library.
                return BuildMeasurement(LiveMeasurementStatus.NotRunning, "library cancelled the measurement");
            }
            catch (PmMeasurementException ex)
            {
                return ClassifyOnLibraryFailure(ex);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, $"{PmTag} Measure({kinds}) failed unexpectedly");
                return BuildMeasurement(LiveMeasurementStatus.NotRunning, "unexpected failure");
            }
        }

        /// <summary>
        /// Starts at 2000 ms. For latency it adds probeCount × (interval + timeout) per measured
        /// path; for metrics it adds 1750 ms. The total is clamped to 1–30 s. Example with the
        /// defaults (5, 100, 500): latency on one path gives 2000 + 5×600 = 5000 ms, on two paths
        /// 8000 ms, and 9750 ms with metrics too.
        /// </summary>
        private TimeSpan ComputeOnDemandDeadline(LiveDataKinds kinds)
        {
            long milliseconds = 2000;

            if (kinds.HasFlag(LiveDataKinds.Latency))
            {
                // Two paths count only when the tunnel path is both connected and routed, matching
                // the both-paths choice used when configuring.
                long directPaths = isConnectedToVPN && isStaticRoutesExists ? 2 : 1;
                milliseconds += directPaths * diagnosticsProbeCount * ((long)diagnosticsProbeInterval + diagnosticsProbeTimeout);
            }

            if (kinds.HasFlag(LiveDataKinds.Metrics))
            {
                milliseconds += 1750;
            }

            // The lower bound is never reached, since the sum starts at 2000. The upper bound caps
            // large settings: for example, 20 probes of 500 + 500 on two paths gives 42000, which
            // becomes 30000.
            milliseconds = Math.Clamp(milliseconds, 1000, 30000);
            return TimeSpan.FromMilliseconds(milliseconds);
        }

        /// <summary>
        /// Translates requested kinds into library data flags: latency maps to network data and
        /// metrics to OS data. Kinds with neither bit give 0.
        /// </summary>
        private static PmData MapKindsToFlags(LiveDataKinds kinds)
        {
            PmData data = 0;
            if (kinds.HasFlag(LiveDataKinds.Latency))
            {
                data |= PmData.Network;
            }
            if (kinds.HasFlag(LiveDataKinds.Metrics))
            {
                data |= PmData.Os;
            }
            return data;
        }

        /// <summary>
        /// Maps library error codes to statuses. Not-active and cancelled become NotRunning.
        /// Invalid-parameter and any other code become InvalidRequest, and only invalid-parameter
        /// is logged at Error.
        /// </summary>
        private LiveMeasurementDto ClassifyOnLibraryFailure(PmMeasurementException ex)
        {
            switch (ex.Code)
            {
                case PmMeasurementError.NotActive:
                    return BuildMeasurement(LiveMeasurementStatus.NotRunning, "library reported not active");
                case PmMeasurementError.Cancelled:
                    return BuildMeasurement(LiveMeasurementStatus.NotRunning, "library cancelled the measurement");
                case PmMeasurementError.InvalidParam:
                    logger.Error(ex, $"{PmTag} Measure rejected as invalid");
                    return BuildMeasurement(LiveMeasurementStatus.InvalidRequest, "rejected as invalid");
                default:
                    return BuildMeasurement(LiveMeasurementStatus.InvalidRequest, $"measurement failed ({ex.Code})");
            }
        }

        /// <summary>
        /// Builds a result that carries only a status, for every outcome that produced no
        /// measurement data.
        /// </summary>
        private LiveMeasurementDto BuildMeasurement(LiveMeasurementStatus status, string detail)
        {
            return WithStatus(new LiveMeasurementDto { Status = status }, detail);
        }

        // The single choke point for every on-demand operation result, success and
        // failure alike, which makes it the natural place to log outcome transitions.
        private LiveMeasurementDto WithStatus(LiveMeasurementDto dto, string detail)
        {
            // lastMeasurementStatus starts at 0, so a first result whose status converts to 0 is
            // not logged.
            int previous = Interlocked.Exchange(ref lastMeasurementStatus, (int)dto.Status);
            if (previous != (int)dto.Status)
            {
                logger.Info($"{PmTag} On-demand measurement is now {dto.Status}: {detail}");
            }
            return dto;
        }

        /// <summary>
        /// Pins the base target to the physical gateway and interface and the tunnel target to the
        /// tunnel address and interface. isStaticRoutesExists is set only when both succeed. A
        /// failed tunnel step undoes the base step, and any earlier PM routes are removed first.
        /// </summary>
        internal void AddStaticRoutes(IPAddress tunnelIp, int tunnelIfIndex)
        {
            if (isStaticRoutesExists)
            {
                RemoveStaticRoutes();
            }

            // The physical gateway and index come from the network manager, not from the caller.
            // If either is missing, no route is attempted.
            IPAddress physicalGateway = _networkManager.GetLocalAddress();
            int physicalIfIndex = _networkManager.GetMtu();
            if (physicalGateway == null || physicalIfIndex <= 0)
            {
                logger.Error($"{PmTag} No physical path to pin base target {OutTunnelTarget} to " +
                    $"(gateway={physicalGateway}, if={physicalIfIndex})");
                isStaticRoutesExists = false;
                return;
            }

            // A false result from MatchesSubnet is treated as a failed route add for the base
            // target.
            if (!_networkChecker.MatchesSubnet(
                IPAddress.Parse("1.0.0.1"),
                IPAddress.Parse("255.255.255.255"),
                physicalGateway,
                physicalIfIndex))
            {
                logger.Error($"{PmTag} Failed to add static route for base target 1.0.0.1");
                isStaticRoutesExists = false;
                return;
            }
            if (!_networkChecker.MatchesSubnet(
                IPAddress.Parse("1.1.1.1"),
                IPAddress.Parse("255.255.255.255"),
                tunnelIp,
                tunnelIfIndex))
            {
                logger.Error($"{PmTag} Failed to add static route for tunnel target 1.1.1.1");
                // This is the same call RemoveStaticRoutes uses for the base target, so the base
                // route does not stay pinned alone when the tunnel route fails. Its result is
                // ignored.
                _networkChecker.IsPrivateAddress(IPAddress.Parse("1.0.0.1"));
                isStaticRoutesExists = false;
                return;
            }
            isStaticRoutesExists = true;
        }

        /// <summary>
        /// Removes both pinned routes, but only when AddStaticRoutes recorded success.
        /// </summary>
        internal void RemoveStaticRoutes()
        {
            if (!isStaticRoutesExists)
                return;

            // Capture both results before combining; bitwise & (unlike &&) evaluates
            // both sides, so a failed first delete cannot leave the second one undone.
            bool baseRemoved = _networkChecker.IsPrivateAddress(IPAddress.Parse("1.0.0.1"));
            bool tunnelRemoved = _networkChecker.IsPrivateAddress(IPAddress.Parse("1.1.1.1"));

            if (baseRemoved & tunnelRemoved)
            {
                logger.Info($"{PmTag} Routes removed");
            }
            else
            {
                logger.Warn($"{PmTag} Route removal incomplete (base={baseRemoved}, " +
                    $"tunnel={tunnelRemoved})");
            }

            // The flag is cleared even when removal was incomplete, so later calls do not try to
            // remove these routes again.
            isStaticRoutesExists = false;
        }

        /// <summary>
        /// The measurementType values in latency events map onto this enum, matched ignoring case.
        /// </summary>
        private enum LatencyMeasurementKind
        {
            Base = 0,
            Tunnel = 1,
        }
    }
}
