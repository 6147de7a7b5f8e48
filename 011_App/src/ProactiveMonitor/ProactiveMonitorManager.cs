/*
 * Hosts a native measurement library inside the service and drives its measurement lifecycle from
 * the VPN connection state. InitializeAsync loads the library, subscribes to state callbacks and
 * then starts either base-path-only measurements or, when a tunnel is up, installs host routes and
 * measures both paths. Initialization, shutdown, callback work and agent-config updates all run
 * under one semaphore, and the private Handle*, Start, Stop and Configure helpers never take it
 * themselves, so they are only called from inside those sections. Configure always runs before
 * Start, and routes are installed before two-path measuring starts and removed after measurements
 * stop. Latency and OS-metric events from the library are parsed as JSON and forwarded to the
 * report sink, tagged with context cached at connect time.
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
using NLog;
using Newtonsoft.Json;
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.EventReporters;
using pm.api;
using pm.api.constants;

namespace ProactiveMonitor
{
    /// <summary>
    /// Manages the Proactive Monitor DLL lifecycle in the Service process.
    /// Implements IVpnSvcCallback to receive VPN connection state changes from VpnSvc.
    /// </summary>
    public class ProactiveMonitorManager : IVpnSvcCallback
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Resolved against the executable directory in InitializeAsync; if the file is absent the
        /// manager never becomes initialized and every lifecycle method returns early.
        /// </summary>
        private static readonly string PmDllFileName = "proactive-monitor.dll";

        /// <summary>PM target addresses, with and without host prefix.</summary>
        public static readonly HashSet<string> ReservedAddresses = new()
        {
            "1.0.0.1",
            "1.0.0.1/32",
            "1.1.1.1",
            "1.1.1.1/32",
        };
        /// <summary>
        /// Parsed case-insensitively from the measurementType field of a latency event: Base
        /// selects the out-tunnel report, Tunnel selects the in-tunnel report.
        /// </summary>
        private enum MeasurementType { Base, Tunnel };

        // Executables passed to PM as included session slots.
        private static readonly string[] DefaultPmIncludedImages =
        {
            Path.GetFileName(DorlaTorProcess.ServiceExePath),
            Path.GetFileName(DorlaTorProcess.UiExePath),
            Path.GetFileName(DorlaTorProcess.WgHostExePath),
            Path.GetFileName(DorlaTorProcess.HelperServiceExePath),
        };

        /// <summary>
        /// DateParseHandling.None keeps date-like strings in event payloads as plain strings
        /// instead of converting them to DateTime, so they reach the report builders unchanged.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new()
        {
            DateParseHandling = DateParseHandling.None
        };

        /// <summary>
        /// All registered connection services; GetActiveConnectionService scans them for the one
        /// whose adapter is Up.
        /// </summary>
        private readonly IEnumerable<VpnConnectionService> _vpnConnectors;
        /// <summary>
        /// Source of the current connection state and the target of callback registration.
        /// </summary>
        private readonly VpnConnectionHost _vpnSvcApi;
        private readonly TunnelAddressManager _tunnelAddressManager;
        private readonly RouteManager _routeManager;
        private readonly ReportSink _reportSink;

        /// <summary>
        /// One permit, so at most one lifecycle or config operation changes the PM state fields at
        /// a time.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new(1, 1);

        /// <summary>
        /// Null until library initialization succeeds and again after Shutdown; most methods check
        /// it before use.
        /// </summary>
        private PmApi _pmApi;
        private bool _isInitialized = false;
        /// <summary>
        /// True only between a successful StartAsync and the next StopAsync; UpdateAgentConfigAsync
        /// pushes new values to the library only while this is set.
        /// </summary>
        private bool _isStarted = false;
        /// <summary>
        /// Combined with _pmStaticRoutesInstalled to decide whether a reconfigure measures both
        /// paths.
        /// </summary>
        private bool _isTunnelConnected = false;

        // Configurable values delivered via the agent config JSON response.
        // Defaults are used before the first agent config is received.
        private int _baseIntervalMs             = 1800000;
        /// <summary>
        /// Units follow the Ms suffix: 300000 ms is five minutes per target, and the 1800000 ms
        /// base interval above is thirty minutes.
        /// </summary>
        private int _timeoutBasePerTargetMs     = 300000;
        /// <summary>
        /// Failure counts: 5 consecutive fails switch target, 20 send an alert; the library
        /// interprets them, this class only forwards them.
        /// </summary>
        private int _failsBeforeSwitchingTarget = 5;
        private int _failsBeforeSendingAlert    = 20;
        private int _baseRetryIntervalMs        = 1000;
        private int _tunnelRetryIntervalMs      = 1000;
        private int _maxInFlightRequestsPerPath = 30;
        private int _timeoutStartGateMs         = 200;

        // Resolved at VPN-connected time
        private int _tunnelIfIndex = -1;
        /// <summary>
        /// Refreshed after each start and on connect; ConfigureAsync reads the index fresh from the
        /// address manager rather than from this field.
        /// </summary>
        private int _physicalIfIndex = -1;
        private IPAddress _tunnelRouteGateway = null;
        private bool _pmStaticRoutesInstalled;

        // Context captured on VPN connect and attached to reported events.
        private string _cachedServerId;
        /// <summary>
        /// Server, organization, device and profile IDs are overwritten on each successful connect
        /// and are not cleared; only network ID and name are cleared by ClearCachedNetworkInfo.
        /// </summary>
        private string _cachedOrgId;
        private string _cachedDeviceId;
        private string _cachedConnectionProfileId;
        private string _cachedNetworkId;
        private string _cachedNetworkName;

        /// <summary>
        /// Only stores dependencies; nothing is loaded or registered until InitializeAsync runs.
        /// </summary>
        public ProactiveMonitorManager(
            IEnumerable<VpnConnectionService> connector,
            VpnConnectionHost vpnSvcApi,
            TunnelAddressManager tunnelAddressManager,
            RouteManager routeManager,
            ReportSink reportSink)
        {
            _vpnConnectors = connector;
            _vpnSvcApi = vpnSvcApi;
            _tunnelAddressManager = tunnelAddressManager;
            _routeManager = routeManager;
            _reportSink = reportSink;
        }

        /// <summary>
        /// Loads and initializes the library with a minimal config, then starts measuring according
        /// to the current VPN state; a second call only logs a warning and returns.
        /// </summary>
        public async Task InitializeAsync()
        {
            await _semaphore.WaitAsync();
            try
            {
                if (_isInitialized)
                {
                    Logger.Warn("[PM] Already initialized");
                    return;
                }

                var dllPath = Path.Combine(DorlaTorProcess.ExeDir, PmDllFileName);
                if (!File.Exists(dllPath))
                {
                    Logger.Warn($"[PM] {PmDllFileName} not found at {dllPath}. ProactiveMonitorManager will not start.");
                    return;
                }

                _pmApi = new PmApi(DorlaTorProcess.ExeName, dllPath, null, LogManager.GetLogger("service.pm.api"));
                // These handlers are detached both on the failure path below and in Shutdown, so a
                // discarded API object keeps no reference to this manager.
                _pmApi.OnPmEvent += PmEventCallback;
                _pmApi.OnDebugLogMessage += PmDebugLogCallback;

                // A version-0 placeholder; the real measurement settings are sent later by
                // ConfigureAsync just before Start.
                var defaultConfig = new { version = 0 };
                var configJson = JsonConvert.SerializeObject(defaultConfig);
                var initOk = await _pmApi.InitializeAsync(configJson);

                if (!initOk)
                {
                    Logger.Error($"[PM] Failed to initialize proactive-monitor library from {dllPath}");
                    _pmApi.OnPmEvent -= PmEventCallback;
                    _pmApi.OnDebugLogMessage -= PmDebugLogCallback;
                    // Disposing and nulling here leaves _isInitialized false and _pmApi null, so
                    // every later lifecycle call returns early.
                    _pmApi.Dispose();
                    _pmApi = null;
                    return;
                }

                _isInitialized = true;
                Logger.Info($"[PM] Initialized successfully from {dllPath}");
                // Callbacks are registered only after initialization succeeded and before the
                // state is read. A state-change callback that arrives now queues on the semaphore
                // instead of running against a half-built manager, so no change is missed.
                _vpnSvcApi.RegisterCallback(this);

                var connectionInfo = await _vpnSvcApi.GetCurrentConnectionInfo();
                // The current state is read once after init. Later changes arrive through the
                // callback registered above.
                _isTunnelConnected = connectionInfo.ConnectionState == VPNConnectionState.Connected;
                // Connected runs the full tunnel setup; any other state starts base-path
                // measurements only.
                if (_isTunnelConnected)
                    await HandleVpnConnected();
                else
                    await StartAsync(measureBothPaths: false);
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Stops measurements, removes PM routes and releases the library; afterwards
        /// InitializeAsync can run again from a clean state.
        /// </summary>
        public async Task Shutdown()
        {
            // Unregistered before waiting on the semaphore so no new state change is queued; a
            // callback already queued runs after this and, seeing _isInitialized false, only
            // records the tunnel state.
            _vpnSvcApi.UnregisterCallback(this);

            await _semaphore.WaitAsync();
            try
            {
                if (!_isInitialized || _pmApi == null)
                    return;

                Logger.Info("[PM] Shutting down");

                // Order matters: measurements stop before their routes disappear, and the library
                // is uninitialized only after both.
                await StopAsync();
                RemovePmStaticRoutesIfAny();

                await _pmApi.UninitializeAsync();

                _pmApi.OnPmEvent -= PmEventCallback;
                _pmApi.OnDebugLogMessage -= PmDebugLogCallback;
                _pmApi.Dispose();

                // All flags are reset so a later InitializeAsync does not skip setup or try to
                // remove routes that are already gone.
                _isInitialized = false;
                _isStarted = false;
                _pmStaticRoutesInstalled = false;
                _pmApi = null;
                Logger.Info("[PM] Shut down complete");
            }
            finally
            {
                _semaphore.Release();
            }
        }

        #region IVpnSvcCallback

        /// <summary>
        /// Maps each connection state to one lifecycle action, run in the background under the
        /// semaphore.
        /// </summary>
        void IVpnSvcCallback.OnConnectionStateChanged(VpnConnectionInfo info)
        {
            // A null info object is treated as Disconnected.
            var newState = info?.ConnectionState ?? VPNConnectionState.Disconnected;
            // Offloaded to a thread pool thread so the service's callback thread is not blocked.
            Task.Run(async () =>
            {
                await _semaphore.WaitAsync();
                try
                {
                    // Before initialization only the state is recorded; InitializeAsync reads the
                    // current state itself once it runs.
                    if (!_isInitialized || _pmApi == null)
                    {
                        _isTunnelConnected = newState == VPNConnectionState.Connected;
                        return;
                    }

                    // Exceptions are caught here because the Task.Run result is never awaited; the
                    // outer finally still releases the semaphore.
                    try
                    {
                        switch (newState)
                        {
                            case VPNConnectionState.Connected:
                                await HandleVpnConnected();
                                break;
                            case VPNConnectionState.Disconnected:
                                await HandleVpnDisconnected();
                                break;
                            default:
                                // Other states: stop measurements and remove PM routes.
                                await HandleTransitionalState();
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "[PM] Error in lifecycle operation");
                    }
                }
                finally
                {
                    _semaphore.Release();
                }
            });
        }

        /// <summary>
        /// Only connection-state changes drive PM; errors and network-list notifications are
        /// ignored.
        /// </summary>
        void IVpnSvcCallback.OnConnectionError(ConnectionErrorType errorType) { }
        void IVpnSvcCallback.OnVpnNetworksChanged(OnVpnNetworksChangedArgs args) { }
        void IVpnSvcCallback.OnDeferredVpnNetworkRemoval(OnDeferredVpnNetworkRemovalArgs args) { }
        #endregion

        #region IPM Lifecycle

        /// <summary>
        /// Returns false when the library is not ready, the physical interface is unresolved or the
        /// library rejects the config; StartAsync relies on this to skip Start.
        /// </summary>
        private async Task<bool> ConfigureAsync(bool measureBothPaths, int tunnelIfIndex = 0)
        {
            if (!_isInitialized || _pmApi == null)
                return false;

            var physicalIfIndex = _tunnelAddressManager.GetPhysicalInterfaceIndex();
            // An index of 0 or below counts as unresolved; nothing retries here, so measuring
            // resumes only when the next state change runs the start path again.
            if (physicalIfIndex <= 0)
            {
                Logger.Warn($"[PM] Physical interface not yet resolved (index={physicalIfIndex}). Deferring configure.");
                return false;
            }

            // Targets are fixed to match the installed routes; when measureBothPaths is false the
            // tunnel index is forced to 0, for example a call with tunnelIfIndex 12 still sends 0
            // with shouldMeasureToInTunnelTarget false.
            var configObj = new
            {
                measureToOutTunnelTarget       = "1.0.0.1",
                measureToInTunnelTarget        = "1.1.1.1",
                physicalInterfaceIndex         = physicalIfIndex,
                tunnelInterfaceIndex           = measureBothPaths ? tunnelIfIndex : 0,
                shouldMeasureToInTunnelTarget  = measureBothPaths,
                baseIntervalMs                 = _baseIntervalMs,
                timeoutBasePerTargetMs         = _timeoutBasePerTargetMs,
                failsBeforeSwitchingTarget     = _failsBeforeSwitchingTarget,
                failsBeforeSendingAlert        = _failsBeforeSendingAlert,
                baseRetryIntervalMs            = _baseRetryIntervalMs,
                tunnelRetryIntervalMs          = _tunnelRetryIntervalMs,
                maxInFlightRequestsPerPath     = _maxInFlightRequestsPerPath,
                timeoutStartGateMs             = _timeoutStartGateMs,
                includedSessionsSlots          = DefaultPmIncludedImages
            };

            var configJson = JsonConvert.SerializeObject(configObj);
            Logger.Info($"[PM] Configure: {configJson}");

            var ok = await _pmApi.ConfigureAsync(configJson);
            if (!ok)
            {
                Logger.Error($"[PM] Configure failed");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Configures, then starts; failures are only logged, leaving measurements stopped and
        /// _isStarted false until a later state change starts them.
        /// </summary>
        private async Task StartAsync(bool measureBothPaths, int tunnelIfIndex = 0)
        {
            if (!await ConfigureAsync(measureBothPaths, tunnelIfIndex))
                return;

            var ok = await _pmApi.StartAsync();
            if (!ok)
            {
                Logger.Error("[PM] Start failed");
                return;
            }

            Logger.Info($"[PM] Started (tunnelConnected={measureBothPaths})");
            _isStarted = true;

            // Re-read after starting so the cached physical index matches what was just
            // configured.
            _physicalIfIndex = _tunnelAddressManager.GetPhysicalInterfaceIndex();
        }

        /// <summary>
        /// A no-op when nothing is running, so callers can stop unconditionally before restarting.
        /// </summary>
        private async Task StopAsync()
        {
            if (!_isStarted || _pmApi == null)
                return;

            Logger.Info("[PM] Stopping measurements");
            await _pmApi.StopAsync();
            _isStarted = false;
        }

        /// <summary>
        /// Parses and validates outside the semaphore; the values are stored even when the library
        /// is not running and are used by the next Configure.
        /// </summary>
        public async Task UpdateAgentConfigAsync(string agentConfigJson)
        {
            if (string.IsNullOrWhiteSpace(agentConfigJson))
                return;

            AgentConfig agentConfig;
            try
            {
                agentConfig = JsonConvert.DeserializeObject<AgentConfig>(agentConfigJson);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[PM] Failed to parse agent config");
                return;
            }

            // A config without the latency-and-performance section leaves all current values
            // untouched.
            if (agentConfig?.LatencyAndPerformance == null)
            {
                Logger.Warn("[PM] Agent config has no latency-and-performance section");
                return;
            }

            await _semaphore.WaitAsync();
            try
            {
                ApplyConfigUpdate(agentConfig.LatencyAndPerformance);

                if (!_isInitialized || !_isStarted || _pmApi == null)
                {
                    Logger.Info("[PM] Agent config stored; will be used on next Configure");
                    return;
                }

                // Both paths only when the tunnel is up and routes exist; for example, a connected
                // tunnel whose route install failed gives true && false, so the reconfigure stays
                // base-only.
                var measureBothPaths = _isTunnelConnected && _pmStaticRoutesInstalled;
                // The return value is ignored because ConfigureAsync already logs failures;
                // measurements are not stopped or restarted here.
                await ConfigureAsync(measureBothPaths, _tunnelIfIndex);
                Logger.Info("[PM] Re-configured DLL; new values apply after current measurement loop");
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Only fields that carry a value overwrite the stored settings; values are copied without
        /// range checks.
        /// </summary>
        private void ApplyConfigUpdate(ConfigUpdate update)
        {
            if (!string.IsNullOrEmpty(update.OutTunnelIpAddress) && update.OutTunnelIpAddress != "1.0.0.1")
                Logger.Warn("[PM] out-tunnel-ip-address override not supported (routing): " + update.OutTunnelIpAddress);

            if (!string.IsNullOrEmpty(update.InTunnelIpAddress) && update.InTunnelIpAddress != "1.1.1.1")
                Logger.Warn("[PM] in-tunnel-ip-address override not supported (routing): " + update.InTunnelIpAddress);

            if (update.BaseIntervalMs.HasValue)
                _baseIntervalMs = update.BaseIntervalMs.Value;
            if (update.TimeoutBasePerTargetMs.HasValue)
                _timeoutBasePerTargetMs = update.TimeoutBasePerTargetMs.Value;
            if (update.FailsBeforeSwitchingTarget.HasValue)
                _failsBeforeSwitchingTarget = update.FailsBeforeSwitchingTarget.Value;
            if (update.FailsBeforeSendingAlert.HasValue)
                _failsBeforeSendingAlert = update.FailsBeforeSendingAlert.Value;
            if (update.BaseRetryIntervalMs.HasValue)
                _baseRetryIntervalMs = update.BaseRetryIntervalMs.Value;
            if (update.TunnelRetryIntervalMs.HasValue)
                _tunnelRetryIntervalMs = update.TunnelRetryIntervalMs.Value;
            if (update.MaxInFlightRequestsPerPath.HasValue)
                _maxInFlightRequestsPerPath = update.MaxInFlightRequestsPerPath.Value;
            if (update.TimeoutStartGateMs.HasValue)
                _timeoutStartGateMs = update.TimeoutStartGateMs.Value;
        }
        #endregion

        #region Tunnel relative network
        /// <summary>
        /// Rebuilds the measuring setup for a newly connected tunnel: finds the active adapter, its
        /// index and gateway, caches report context, installs routes and starts; each failed lookup
        /// falls back to base-only measuring.
        /// </summary>
        private async Task HandleVpnConnected()
        {
            if (!_isInitialized) { return; }

            Logger.Info("[PM] Handling VPN connected");

            // Stops and clears old routes first so a reconnect to a different tunnel never keeps a
            // route through the previous gateway.
            await StopAsync();
            RemovePmStaticRoutesIfAny();

            var vpnService = GetActiveConnectionService();
            if (vpnService == null)
            {
                await StartBaseOnlyAsync("No active VPN connection service found");
                return;
            }

            var tunnelAdapter = vpnService.GetVpnNetworkAdapter();
            // A missing adapter or an unresolvable interface index both lead to base-only
            // measuring.
            if (tunnelAdapter == null || !NetworkInterfaceHelper.TryGetNetworkInterfaceIndex(tunnelAdapter, out var tunnelIfIndex))
            {
                await StartBaseOnlyAsync("Could not find tunnel interface");
                return;
            }

            Logger.Info($"[PM] Tunnel NIC: Name='{tunnelAdapter.Name}', Desc='{tunnelAdapter.Description}', " +
                        $"Type={tunnelAdapter.InterfaceType}, Status={tunnelAdapter.OperationalStatus}, IfIndex={tunnelIfIndex}");

            // Exceptions from gateway resolution are treated like a null gateway, so they end in
            // the base-only fallback instead of escaping.
            IPAddress tunnelGateway;
            try
            {
                tunnelGateway = ResolveTunnelRouteGateway(tunnelAdapter);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "[PM] Error resolving tunnel route gateway IP");
                tunnelGateway = null;
            }

            if (tunnelGateway == null)
            {
                await StartBaseOnlyAsync("Could not resolve tunnel gateway IP");
                return;
            }

            // Tunnel fields are stored only after every lookup succeeded, so fallback paths leave
            // the previous values unchanged.
            _tunnelIfIndex = tunnelIfIndex;
            _tunnelRouteGateway = tunnelGateway;

            _physicalIfIndex = _tunnelAddressManager.GetPhysicalInterfaceIndex();

            _cachedServerId = vpnService.GetSelectedServerId();
            _cachedOrgId = vpnService.GetOrganizationId();
            _cachedDeviceId = vpnService.GetDeviceId();
            _cachedConnectionProfileId = vpnService.GetConnectionProfileId();
            var netInfo = vpnService.GetNetworkInfo();
            _cachedNetworkId = netInfo?.NetworkId;
            _cachedNetworkName = netInfo?.NetworkName;
            _isTunnelConnected = true;

            Logger.Info($"[PM] tunnelIf={tunnelIfIndex}, tunnelGw={tunnelGateway}, physicalIf={_physicalIfIndex}");

            // If route setup fails the tunnel flag stays true, but _pmStaticRoutesInstalled is
            // false, so both this start and later reconfigures measure the base path only.
            AddPmStaticRoutesForTunnel(tunnelGateway, tunnelIfIndex);
            if (!_pmStaticRoutesInstalled)
            {
                Logger.Warn("[PM] PM static routes were not added; measuring base path only while VPN stays connected.");
                await StartAsync(measureBothPaths: false, 0);
                return;
            }

            await StartAsync(measureBothPaths: true, tunnelIfIndex);
        }

        /// <summary>
        /// Clears the tunnel flag so later agent-config reconfigures also stay base-only, then
        /// starts with tunnel index 0.
        /// </summary>
        private async Task StartBaseOnlyAsync(string reason)
        {
            Logger.Warn($"[PM] {reason}. Starting base-only measurements.");
            _isTunnelConnected = false;
            // Only network ID and name are cleared; the server, organization, device and profile
            // IDs keep their last values.
            ClearCachedNetworkInfo();
            await StartAsync(measureBothPaths: false, 0);
        }

        private void ClearCachedNetworkInfo()
        {
            _cachedNetworkId = null;
            _cachedNetworkName = null;
        }

        /// <summary>
        /// Resolves the next-hop used for PM static routes.
        /// Prefers the tunnel adapter's default gateway; falls back to the adapter's IPv4 address.
        /// </summary>
        private IPAddress ResolveTunnelRouteGateway(INetworkAdapter tunnelAdapter)
        {
            var gateway = tunnelAdapter.GetGatewayAddresses(AddressFamily.InterNetwork)
                .FirstOrDefault(static ip => !IPAddress.Any.Equals(ip));
            if (gateway != null)
            {
                Logger.Trace($"[PM] Tunnel adapter gateway: {gateway}");
                return gateway;
            }

            var tunnelHost = tunnelAdapter.GetIpv4Address();
            if (tunnelHost != null)
                Logger.Trace($"[PM] Tunnel adapter unicast IP (used as gateway): {tunnelHost}");
            // May return null when the adapter has no IPv4 address, which HandleVpnConnected turns
            // into base-only measuring.
            return tunnelHost;
        }

        /// <summary>
        /// Picks the first connection service that is currently Up. Only one VPN connection
        /// service is active at any time, so this identifies the current tunnel interface.
        /// </summary>
        private VpnConnectionService GetActiveConnectionService()
        {
            // A service that throws is skipped and the scan continues; null is returned when no
            // adapter is Up.
            foreach (var svc in _vpnConnectors)
            {
                try
                {
                    var adapter = svc.GetVpnNetworkAdapter();
                    if (adapter != null && adapter.OperationalStatus == OperationalStatus.Up)
                    {
                        Logger.Trace($"[PM] Found active connection service: {svc.GetType().Name}, NIC='{adapter.Name}'");
                        return svc;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Trace(ex, $"[PM] Error checking VPN connection service {svc.GetType().Name}");
                }
            }
            return null;
        }

        #endregion

        #region Static routes

        private void AddPmStaticRoutesForTunnel(IPAddress tunnelGateway, int tunnelIfIndex)
        {
            if (_pmStaticRoutesInstalled)
                RemovePmStaticRoutesIfAny();

            if (!_tunnelAddressManager.AddIpAddress("1.0.0.1", true))
            {
                Logger.Warn("[PM] Failed to add IP address for static route target 1.0.0.1");
                _pmStaticRoutesInstalled = false;
                return;
            }

            if (!_routeManager.AddRoute(
                    IPAddress.Parse("1.1.1.1"),
                    IPAddress.Parse("255.255.255.255"),
                    tunnelGateway,
                    tunnelIfIndex))
            {
                Logger.Error("[PM] Failed to add static route for tunnel target 1.1.1.1");
                // Rolls back the address so a half-installed setup is never left behind with the
                // flag false.
                _tunnelAddressManager.RemoveIpAddress("1.0.0.1");
                _pmStaticRoutesInstalled = false;
                return;
            }

            _pmStaticRoutesInstalled = true;
        }

        private void RemovePmStaticRoutesIfAny()
        {
            if (!_pmStaticRoutesInstalled)
                return;

            // Results of both removals are not checked; the flag is cleared regardless.
            _tunnelAddressManager.RemoveIpAddress("1.0.0.1");
            _routeManager.RemoveRoute(IPAddress.Parse("1.1.1.1"));
            Logger.Info("[PM] Routes removed");
            _pmStaticRoutesInstalled = false;
        }

        #endregion

        #region PM Event Callbacks

        /// <summary>
        /// Returns to base-only measuring after the tunnel drops, skipping work when base-only
        /// measuring is already running.
        /// </summary>
        private async Task HandleVpnDisconnected()
        {
            if (!_isInitialized) { return; }

            // Example: after starting base-only while disconnected, a further Disconnected
            // callback returns here; after a transitional state has stopped measurements,
            // _isStarted is false, so this restarts them.
            if (!_isTunnelConnected && _isStarted)
            {
                Logger.Trace("[PM] Already in disconnected state and running — skipping");
                return;
            }

            Logger.Info("[PM] Handling VPN disconnected");
            _isTunnelConnected = false;
            ClearCachedNetworkInfo();

            await StopAsync();
            RemovePmStaticRoutesIfAny();

            await StartAsync(measureBothPaths: false, 0);
        }

        /// <summary>
        /// Leaves _isTunnelConnected unchanged and does not restart, so measurements stay stopped
        /// until a Connected or Disconnected callback arrives.
        /// </summary>
        private async Task HandleTransitionalState()
        {
            if (!_isInitialized) { return; }

            Logger.Info("[PM] Handling transitional state — stopping measurements and removing PM routes");
            ClearCachedNetworkInfo();

            await StopAsync();
            RemovePmStaticRoutesIfAny();
        }

        /// <summary>
        /// Dispatches library events by ID without taking the semaphore, so the reporters read
        /// cached context fields directly.
        /// </summary>
        private void PmEventCallback(Guid eventId, string eventDetails)
        {
            if (eventId == EventIds.PM_LATENCY_RESULT)
            {
                Logger.Info($"[PM] EVENT PM_LATENCY_RESULT: {eventDetails}");
                ReportLatencyEvent(eventDetails);
            }
            else if (eventId == EventIds.PM_OS_METRICS)
            {
                Logger.Info($"[PM] EVENT PM_OS_METRICS: {eventDetails}");
                ReportOsMetricsEvent(eventDetails);
            }
            else if (eventId == EventIds.PM_MEASUREMENT_ERROR)
            {
                // Measurement errors are logged only and never reported.
                Logger.Warn($"[PM] EVENT PM_MEASUREMENT_ERROR: {eventDetails}");
            }
            else
            {
                Logger.Warn($"[PM] UNKNOWN EVENT [{eventId}]: {eventDetails}");
            }
        }

        /// <summary>
        /// Parses PM_LATENCY_RESULT JSON and reports it.
        /// Uses <see cref="ReportingEventV2.BuildPmLatencyOutTunnelEvent"/> or
        /// <see cref="ReportingEventV2.BuildPmLatencyInTunnelEvent"/> depending on
        /// the measurementType field in the event details.
        /// Logs any exception so a bad payload never crashes the PM callback.
        /// </summary>
        private void ReportLatencyEvent(string eventDetailsJson)
        {
            try
            {
                var details = JsonConvert.DeserializeObject<Dictionary<string, object>>(eventDetailsJson, JsonSettings);
                if (details == null)
                    return;

                string measurementType;
                // The type field is removed so the remaining entries are passed on as the RTT
                // values.
                measurementType = details.TryGetValue("measurementType", out var mt) ? mt?.ToString() : null;
                details.Remove("measurementType");

                // Enum.TryParse also accepts numeric strings, and a null or empty value fails to
                // parse and is skipped.
                if (!Enum.TryParse<MeasurementType>(measurementType, ignoreCase: true, out var type))
                {
                    Logger.Warn($"[PM] Unknown measurement type: '{measurementType}'. Skipping latency event.");
                    return;
                }

                // The discard arm is reachable only for numeric input outside the defined members,
                // for example "5" parses successfully to (MeasurementType)5 and yields null here.
                ReportingEvent reportEvent = type switch
                {
                    MeasurementType.Base =>
                        ReportingEventV2.BuildPmLatencyOutTunnelEvent(
                            timestamp: DateTime.UtcNow,
                            rttDict: details,
                            networkId: _cachedNetworkId,
                            networkName: _cachedNetworkName),

                    MeasurementType.Tunnel =>
                        ReportingEventV2.BuildPmLatencyInTunnelEvent(
                            timestamp: DateTime.UtcNow,
                            rttDict: details,
                            serverId: _cachedServerId,
                            organizationId: _cachedOrgId,
                            deviceId: _cachedDeviceId,
                            connectionProfileId: _cachedConnectionProfileId,
                            networkId: _cachedNetworkId,
                            networkName: _cachedNetworkName),

                    _ => null
                };

                if (reportEvent == null)
                {
                    Logger.Warn($"[PM] Unhandled measurement type: {type}. Skipping latency event.");
                    return;
                }

                _reportSink.ReportEvent(reportEvent);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[PM] Error reporting latency event");
            }
        }

        /// <summary>
        /// Parses PM_OS_METRICS JSON and reports it.
        /// </summary>
        private void ReportOsMetricsEvent(string eventDetailsJson)
        {
            try
            {
                // Same JSON parsing as latency events; the whole dictionary becomes the metrics
                // payload.
                var details = JsonConvert.DeserializeObject<Dictionary<string, object>>(eventDetailsJson, JsonSettings);
                if (details == null)
                    return;

                var reportEvent = ReportingEventV2.BuildPmOsPerfMetricsEvent(
                    timestamp: DateTime.UtcNow,
                    metricsDict: details,
                    networkId: _cachedNetworkId,
                    networkName: _cachedNetworkName);

                _reportSink.ReportEvent(reportEvent);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[PM] Error reporting OS metrics event");
            }
        }

        /// <summary>
        /// Library Info messages are lowered to Trace, as are unknown severities; only Error and
        /// Warning keep their level.
        /// </summary>
        private void PmDebugLogCallback(LogSeverity severity, string message)
        {
            switch (severity)
            {
                case LogSeverity.LogSeverity_Error:
                    Logger.Error($"[PM] DLL: {message}");
                    break;
                case LogSeverity.LogSeverity_Warning:
                    Logger.Warn($"[PM] DLL: {message}");
                    break;
                case LogSeverity.LogSeverity_Info:
                    Logger.Trace($"[PM] DLL: {message}");
                    break;
                default:
                    Logger.Trace($"[PM] DLL: {message}");
                    break;
            }
        }
        #endregion
    }
}
