/*
 * Manages one WireGuard VPN session on top of the shared connection base. When the service sends
 * its connection state, it decides whether local DNS servers get routes and which DNS the tunnel
 * uses, builds the tunnel's INI config text, and records the client address and the gateway
 * endpoint. ConnectAsync then starts the tunnel service through the runner and waits for the
 * driver. DisconnectAsync reports the reason and tears the tunnel down. `_isTunnelServiceStarted`
 * and the cancelling flag are read and written under a lock on the runner, so a cancel and a start
 * cannot interleave. OnStateChanged sets up routes and firewall on Connected and clears them on
 * Disconnected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using NetworkAddressing;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Sdp.Models;
using DorlaTor.Core.Sdp.Services.Patterns;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiInterface;
using WgHost.Tunnel;
using ProtocolType = DorlaTor.Core.Ipc.Model.ProtocolType;

namespace App.WireGuard
{
    public class WireGuardConnection : ConnectionState<WireGuardConfig>, IWireGuardTunnelCallback
    {
        /// <summary>
        /// Absolute path to the helper executable. StopExistingProcessesAndRemoveService falls back
        /// to it for adapters that have no tunnel service.
        /// </summary>
        private static readonly string WgRemoveExeFullPath = DorlaTorProcess.GetAbsolutePath("bin\\wgremove.exe");
        /// <summary>
        /// Besides starting and stopping tunnels, this object is the lock shared by
        /// CancelConnectionInInitializedState and ConnectGenericSvc.
        /// </summary>
        private readonly WireGuardTunnelServiceRunner _wireGuardTunnelServiceRunner;
        private ConnectionStatusReporter _statusReporter;
        /// <summary>
        /// Set by ConnectAsync before the connect starts, read by StopTunnelAsync, and reset to
        /// null on Disconnected.
        /// </summary>
        private string _tunnelName;
        /// <summary>
        /// Set only after the driver connection succeeds; reset to null on Disconnected.
        /// </summary>
        private string _lastStartedTunnelName;
        private long _proxyThreadId;
        /// <summary>
        /// Address part of the client CIDR from the service state; passed to FirewallHelper.Start
        /// on Connected.
        /// </summary>
        private IPAddress _ipAddressOfClientsPrivateAddress;
        /// <summary>
        /// Parsed from the gateway endpoint string in the service state; passed to
        /// FirewallHelper.Start on Connected.
        /// </summary>
        private IPEndPoint _wireGuardGatewayAddress;
        /// <summary>
        /// Config text built in HandleServiceConnectionState and handed to the runner's Start. It
        /// must be set before ConnectGenericSvc runs.
        /// </summary>
        private string _currentConfigQuickConfIni;
        private EventsReporter _eventsReporter;
        /// <summary>
        /// Filled through an out parameter in HandleServiceConnectionState. Entries outside the
        /// user's subnet may get /32 routes, which CleanLocalIterfacesDNS removes on Disconnected.
        /// </summary>
        private List<DnsAndSubnet> _localDnserversWithDifferentSubnet;
        /// <summary>
        /// True from just before the runner's Start call until TerminateInstanceOfTunnelDriver
        /// succeeds. CancelConnectionInInitializedState reads it under the runner lock.
        /// </summary>
        private bool _isTunnelServiceStarted;
        /// <summary>
        /// Adapter names carry this prefix. StopExistingProcessesAndRemoveService also searches for
        /// it to find leftover adapters.
        /// </summary>
        public static readonly string AdapterNamePrefix = "WG_";

        /// <summary>
        /// Taken from the service state. Both routes are deleted on Connected when split tunneling
        /// runs in include mode.
        /// </summary>
        public string FirstInitRoute;
        public string SecondInitRoute;

        private VPNConfigManager _configManager;
        private readonly NetworkChangeMonitor _networkChangeMonitor;

        /// <summary>
        /// For example, a NetworkId of "42" yields "WG_42". This value is also the suffix of the
        /// tunnel name.
        /// </summary>
        private string GetWireGuardNetworkInterfaceNameFromDorlatorNetworkId() => AdapterNamePrefix + GetConfig().NetworkId;
        public override ProtocolType GetProtocolType() => ProtocolType.WireGuard;

        public override string GetGatewayAddress()
        {
            return base.GetGatewayAddress();
        }

        /// <summary>
        /// Acts only when the value changes. The IP form is updated only when the string parses as
        /// an IP address; any other string is stored as text only.
        /// </summary>
        public override void SetGatewayAddress(string val)
        {
            if (base.GetGatewayAddress() != val)
            {
                base.SetGatewayAddress(val);

                if (IPAddress.TryParse(base.GetGatewayAddress(), out var address))
                {
                    SetGatewayIpAddress(address);
                }
            }
        }

        public WireGuardConnection(
            AccessToken accessToken,
            VPNConfigManager configManager,
            ServiceConnectionDetails serviceConnectionDetails,
            YarkonVpnDataService yarkonMessagingService,
            NetworkChangeMonitor networkChangeMonitor,
            ConnectionMonitor connectionMonitor,
            ISdpChannel<SdpChannelState> sdpChannel,
            ConnectionPool connectionPool,
            IRestrictor restrictor,
            IConnectionRetry connectionRetry,
            EventsReporter eventsReporter,
            WireGuardTunnelServiceRunner wireGuardTunnelServiceRunner,
            KillSwitchController killSwitchController,
            DnsController dnsController,
            INetworkInterfaceHelper networkInterfaceHelper,
            SplitTunnelingController splitTunnelingController,
            ServiceSettings serviceSettings
        ) : base(
            accessToken,
            connectionPool,
            restrictor,
            connectionRetry,
            sdpChannel,
            eventsReporter,
            killSwitchController,
            dnsController,
            networkInterfaceHelper,
            splitTunnelingController,
            serviceSettings
        )
        {
            _configManager = configManager;
            _yarkonMessagingService = yarkonMessagingService;
            _networkChangeMonitor = networkChangeMonitor;
            _eventsReporter = eventsReporter;
            _wireGuardTunnelServiceRunner = wireGuardTunnelServiceRunner;
            // Registers this instance as the runner's tunnel callback, subscribes to gateway
            // detection, and then hands itself to four collaborators through
            // OnNetworkInterfaceHelperReceived.
            _wireGuardTunnelServiceRunner.RegisterCallback(this);
            GatewayDetected += OnGatewayDetected;
            configManager.OnNetworkInterfaceHelperReceived(this);
            serviceConnectionDetails.OnNetworkInterfaceHelperReceived(this);
            networkChangeMonitor.OnNetworkInterfaceHelperReceived(this);
            connectionMonitor.OnNetworkInterfaceHelperReceived(this);
        }

        public void SetStatusReporter(ConnectionStatusReporter reporter)
        {
            _statusReporter = reporter;
        }

        #region Tunnel Helpers

        /// <summary>
        /// ServiceController's constructor does not check whether the service exists. Reading
        /// Status (here via Console.WriteLine) throws InvalidOperationException for an unknown
        /// service, which maps to false.
        /// </summary>
        private static bool IsServiceExists(string serviceName)
        {
            ServiceController sc = null;

            try
            {
                sc = new ServiceController(serviceName);
                Console.WriteLine(sc.Status);
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            finally
            {
                sc?.Dispose();
            }
        }

        /// <summary>
        /// The config file name is the tunnel name plus ".conf", placed in the config's file
        /// directory.
        /// </summary>
        private string GetTunnelConfFile(string tunnelName)
        {
            return Path.Combine(GetConfig().ConfigFileDir, tunnelName + ".conf");
        }

        /// <summary>
        /// Builds the name as prefix + cleaned network name + suffix. The result depends only on
        /// the config, so GetNetworkInterface can rebuild the same name later.
        /// </summary>
        private string CreateTunnelName()
        {
            var prefix = DorlaTorProcess.ProductId + "_";
            var suffix = "_" + GetWireGuardNetworkInterfaceNameFromDorlatorNetworkId();
            // The 32-character budget includes the ".conf" extension. For example, with a
            // 4-character prefix and a 6-character suffix, the network name part gets 32-4-6-5 =
            // 17 characters.
            var maxDisplayNameLength = 32 - prefix.Length - suffix.Length - ".conf".Length;

            // Each character other than an ASCII letter or digit becomes an underscore.
            var trueServiceDisplayName = Regex.Replace(GetConfig().NetworkName, "[^a-zA-Z0-9]", "_");
            // join '_' chains together - "vpn.example.com" to "vpn_example_com" for example
            trueServiceDisplayName = Regex.Replace(trueServiceDisplayName, "_+", "_");
            // Longer names are cut to the budget from the left, so only the start of the network
            // name is kept.
            if (trueServiceDisplayName.Length > maxDisplayNameLength)
            {
                trueServiceDisplayName = trueServiceDisplayName.Substring(0, maxDisplayNameLength);
            }

            var serviceName = prefix + trueServiceDisplayName + suffix;
            return serviceName;
        }

        /// <summary>
        /// Under the runner lock, marks the connection as cancelling and stops the old VPN. Returns
        /// true when no tunnel service was started yet. In that case ConnectGenericSvc sees the
        /// cancelling flag under the same lock and never calls Start, so nothing remains to tear
        /// down.
        /// </summary>
        private bool CancelConnectionInInitializedState()
        {
            lock (_wireGuardTunnelServiceRunner)
            {
                SetCancelling(true);
                StopOldVpn();

                return !_isTunnelServiceStarted;
            }
        }

        /// <summary>
        /// Removes the /32 routes for DNS servers outside the user's subnet. Clearing the list
        /// afterwards makes a second Disconnected call a no-op.
        /// </summary>
        private void CleanLocalIterfacesDNS()
        {
            if (_localDnserversWithDifferentSubnet != null && _localDnserversWithDifferentSubnet.Count > 0)
            {
                foreach (var dns in _localDnserversWithDifferentSubnet)
                {
                    if (!dns.IsDnsAndUserInSameSubnet)
                    {
                        new NativeRoutes().RemoveRouteEntryDefaultMetric(dns.DnsIp, Subnet.Mask32());
                    }
                }

                _localDnserversWithDifferentSubnet.Clear();
            }
        }

        /// <summary>
        /// After the base removal, also removes the lowest-metric route entry to the gateway. This
        /// step is skipped when the gateway address is not an IP literal.
        /// </summary>
        protected override void RemoveGatewayRoute()
        {
            base.RemoveGatewayRoute();

            if (IPAddress.TryParse(GetGatewayAddress(), out var gwIpAddress))
            {
                var value = new NativeRoutes().RemoveRouteEntryLowestMetric(gwIpAddress);
                Log.Info($"Route to gateway {gwIpAddress} removed: {value}");
            }
        }

        /// <summary>
        /// Both removals are attempted even if the first one fails. The result is true only when
        /// both succeed.
        /// </summary>
        protected bool DeleteInitRoutes()
        {
            var result = RemoveRouteLowestMetric(FirstInitRoute);
            Log.Warn($"Delete route after Wire Guard connected : {FirstInitRoute} result : {result}");

            var result2 = RemoveRouteLowestMetric(SecondInitRoute);
            Log.Warn($"Delete route after Wire Guard connected : {SecondInitRoute} result : {result2}");

            return result && result2;
        }

        /// <summary>
        /// The lock serializes state handling, so the route, firewall and cleanup steps of one
        /// transition finish before another transition starts.
        /// </summary>
        protected override void OnStateChanged(VPNConnectionState newState)
        {
            lock (_lockStateChanged)
            {
                if (newState == VPNConnectionState.Connected)
                {
                    // Runs only in include mode, meaning split tunneling is enabled and exclusion
                    // mode is off.
                    if (GetConfig().SplitTunnelingEnabled && !GetConfig().SplitTunnelingExclusionMode)
                    {
                        if (DeleteInitRoutes())
                        {
                            Log.Info("Wire Guard routes removed successfuly");
                        }
                        else
                        {
                            Log.Warn("Wire Guard failed to remove init routes");
                        }
                    }

                    // The firewall starts only when the gateway address parses as an IP address.
                    // Otherwise Connected is reported without it.
                    if (newState == VPNConnectionState.Connected && IPAddress.TryParse(GetGatewayAddress(), out var gw))
                    {
                        FirewallHelper.Start(_wireGuardGatewayAddress, _ipAddressOfClientsPrivateAddress, gw);
                    }
                }

                // Resets both tunnel names, stops the firewall, and removes the local DNS routes
                // before the base class sees Disconnected.
                if (newState == VPNConnectionState.Disconnected)
                {
                    _tunnelName = null;
                    _lastStartedTunnelName = null;
                    FirewallHelper.Stop();
                    CleanLocalIterfacesDNS();
                }

                // The base class is called last, still inside the lock, after the
                // WireGuard-specific work for the new state.
                base.OnStateChanged(newState);
            }
        }

        /// <summary>
        /// A null content is passed straight to the base class. A content of any other type than
        /// WireGuardServiceConnectionState is logged and dropped without calling the base.
        /// </summary>
        protected override void HandleServiceConnectionState(object state, ServiceConnectionState content)
        {
            if (content == null)
            {
                base.HandleServiceConnectionState(state, null);
                return;
            }

            if (content is not WireGuardServiceConnectionState wgServiceState)
            {
                Log.Warn($"BUG: content is of a wrong class {content}");
                return;
            }

            // Passed to ToWireguardConfig. True keeps the VPN-provided DNS; the steps below turn
            // it off when a local DNS server is used instead.
            var useDefaultDns = true;
            // Skipped entirely when the OS has cleared DNS or the lookup fails. In that case
            // useDefaultDns stays true and the list keeps whatever the out parameter produced.
            if (!IsDnsClearedByOs() && NetworkInterfaceHelper.GetDefaultGatewayAndDnsServers(out var defaultGatewayAddress,
                out _localDnserversWithDifferentSubnet, out var wasOSdns))
            {
                if (wasOSdns)
                {
                    var gatewayAddress = IPAddress.Parse(defaultGatewayAddress);
                    var isDefaultAdapterFound = NetworkInterfaceHelper.TryGetNetworkInterfaceIndex(NetworkInterfaceHelper.GetDefaultNetworkAdapter(), out var defaultNetworkAdapterIndex);

                    if (isDefaultAdapterFound)
                    {
                        foreach (var dns in _localDnserversWithDifferentSubnet)
                        {
                            if (!dns.IsDnsAndUserInSameSubnet && new NativeRoutes().AddRouteEntryLowestMetric(
                                        dns.DnsIp,
                                        Subnet.Mask32(),
                                        gatewayAddress,
                                        defaultNetworkAdapterIndex))
                            {
                                useDefaultDns = false;
                                Log.Warn(
                                    "Local dns is used by wireguard instead of vpn-provided. Dns=" +
                                    dns.DnsIp + ", Gateway=" + defaultGatewayAddress);
                            }
                        }
                    }

                    // Because && binds tighter than ||, this warns when the default adapter is
                    // missing, when no route was added, or when the list is empty.
                    if (!isDefaultAdapterFound || useDefaultDns && wasOSdns || _localDnserversWithDifferentSubnet.Count == 0)
                    {
                        Log.Warn(
                            "Local dns cannot be used: route addition to dns failed");
                    }
                }
                else
                {
                    // When the DNS did not come from the OS, local DNS is used without adding any
                    // routes.
                    useDefaultDns = false;
                    if (_localDnserversWithDifferentSubnet.Count > 0)
                    {
                        foreach (var dns in _localDnserversWithDifferentSubnet)
                        {
                            Log.Warn(
                                "Local dns is used by wireguard instead of vpn-provided. Dns=" +
                                dns.DnsIp + ", Gateway=" + defaultGatewayAddress);
                        }
                    }
                }
            }

            // Stored for DeleteInitRoutes, which runs on Connected.
            FirstInitRoute = wgServiceState.Connection.FirstInitRouteForWG;
            SecondInitRoute = wgServiceState.Connection.SecondfInitRouteForWG;

            // The state object must be MtpKeys; any other type makes the cast throw
            // InvalidCastException.
            var clientPrivateKey = ((MtpKeys)state).ClientPrivateKey;
            // The INI text combines the client key, both split-tunneling flags and the DNS choice.
            // This must happen before ConnectAsync, which hands the text to the runner.
            _currentConfigQuickConfIni = wgServiceState.Connection.ToWireguardConfig(clientPrivateKey,
                GetConfig().SplitTunnelingEnabled, GetConfig().SplitTunnelingExclusionMode, useDefaultDns);

            DnsListUpdate(wgServiceState.Connection.ClientDNS);

            // A failed parse of the client address or the endpoint leaves the previous field value
            // in place.
            if (IpNetwork.TryParseCidr(wgServiceState.Connection.ClientAddress,
                    out var clientNetwork))
            {
                _ipAddressOfClientsPrivateAddress = clientNetwork.GetAddress();
            }

            if (IPEndPoint.TryParse(wgServiceState.Connection.GatewayEndpoint, out var result))
            {
                _wireGuardGatewayAddress = result;
            }

            // The IP address in the service state becomes the gateway IP address; a non-IP value
            // is ignored.
            if (IPAddress.TryParse(content.IpAddress, out var wgProxyCommunicationThreadIPAddress))
            {
                SetGatewayIpAddress(wgProxyCommunicationThreadIPAddress);
            }

            // The base class runs after every WireGuard field and the config text are set.
            base.HandleServiceConnectionState(state, content);
        }

        protected override string GetProtocolName() => "wireguard";

        public override BaseKeysEntity GetLocationConfig(Location location) => KeysWgWrapper(location.WireGuardConfig);

        #endregion

        #region Tunnel service connection methods

        #region Removing Wireguard Tunnel Services

        /// <summary>
        /// Static so it can run without a connection instance. It matches adapter names that
        /// contain both the prefix and the product id, ignoring case. Adapters backed by a
        /// "WireGuardTunnel$" service are removed through Service.Remove; the rest fall back to the
        /// helper executable.
        /// </summary>
        public static void StopExistingProcessesAndRemoveService()
        {
            NetworkInterfaceHelper.GetAllInterfaces()
                .Select(i => i.Name)
                .Where(n =>
                    n.Contains(AdapterNamePrefix, StringComparison.OrdinalIgnoreCase)
                    && n.Contains(DorlaTorProcess.ProductId, StringComparison.OrdinalIgnoreCase)
                ).ToList()
                .ForEach(n =>
                {
                    if (IsServiceExists("WireGuardTunnel$" + n))
                    {
                        Log.Info("Uninstalling WG tunnel service: " + n);
                        Service.Remove(n, true);
                    }
                    else
                    {
                        var path = WgRemoveExeFullPath;
                        // The helper gets the same arguments for every adapter. Failure means it
                        // could not run, or its output reports that no devices were removed.
                        if (!path.TryExecute(new[] { "remove", "wireguard" }, out var result) || result.Output == "No devices were removed.")
                        {
                            Log.Warn("Can't uninstall WG network interface: " + n);
                        }
                        else
                        {
                            Log.Info($"Successfully removed WG adapter from devices using devcon");
                        }
                    }
                });
        }

        #endregion

        /// <summary>
        /// Runs the connect on a worker thread. Each path reports Disconnected, or Connected on
        /// success, and always finishes the logging flow in the finally block.
        /// </summary>
        private async Task<ConnectionErrorType> ConnectGenericSvc(string tunnelName)
        {
            try
            {
                try
                {
                    BasicLogger.StartFlow("VPN CONNECT");

                    // Exclusion mode needs its DNS-based entries before the tunnel starts. If
                    // adding them fails, the connect ends as Disconnected and cancelled.
                    if (GetConfig().SplitTunnelingEnabled && GetConfig().SplitTunnelingExclusionMode)
                    {
                        await AddDnsBasedExclusionEntriesAsync();
                        if (!AreDnsBasedExclusionEntriesAddedSuccessfully())
                        {
                            Log.Info("Change state to Stopped due to the failure to start split tunneling.");
                            OnStateChanged(VPNConnectionState.Disconnected);
                            return ConnectionErrorType.ConnectionCancelled;
                        }
                    }

                    if (!IsGenericServiceRunning())
                    {
                        OnStateChanged(VPNConnectionState.Disconnected);
                        return ConnectionErrorType.ConnectionCancelled;
                    }

                    Task startTask;
                    // await is not allowed inside lock, so the start task is captured here and
                    // awaited outside. Setting the flag and calling Start under this lock means a
                    // concurrent cancel either stops the start or sees `_isTunnelServiceStarted`
                    // as true.
                    lock (_wireGuardTunnelServiceRunner)
                    {
                        if (IsCancelling())
                            return ConnectionErrorType.ConnectionCancelled;

                        _isTunnelServiceStarted = true;
                        startTask = _wireGuardTunnelServiceRunner.Start(tunnelName, GetTunnelConfFile(tunnelName),
                            _currentConfigQuickConfIni);
                    }

                    await startTask;

                    BasicLogger.Info("VPN CONNECT", 3, "WireGuard Connection initiated");

                    // The predicate lets the wait end early when a cancel arrives. Success records
                    // the started tunnel name and reports Connected.
                    if (_wireGuardTunnelServiceRunner.TryConnectToInstanceOfTunnelDriver(tunnelName,
                            () => IsCancelling()))
                    {
                        _lastStartedTunnelName = tunnelName;
                        OnStateChanged(VPNConnectionState.Connected);
                        return ConnectionErrorType.Success;
                    }

                    // A cancelled connect returns without sending a disconnect message; the cancel
                    // path already handles teardown.
                    if (IsCancelling())
                        return ConnectionErrorType.ConnectionCancelled;

                    BasicLogger.Error("VPN CONNECT", 3, "Failed connect to WireGuard instance");
                    await SendDisconnectMessageAndDisconnect(ConnectionErrorType.ConnectionCancelled);
                    OnStateChanged(VPNConnectionState.Disconnected);
                    return ConnectionErrorType.ConnectionCancelled;
                }
                catch (Exception ex)
                {
                    // An exception during a cancel is expected noise; it is logged at info level
                    // and returned as a cancellation.
                    if (IsCancelling())
                    {
                        Log.Info(ex, $"Exception during connect, ignoring because it's cancelled");
                        return ConnectionErrorType.ConnectionCancelled;
                    }

                    Log.Error(ex, $"Unexpected exception while connecting to {GetConfig().DisplayName}");
                    await SendDisconnectMessageAndDisconnect(ConnectionErrorType.ConnectionCancelled);
                    OnStateChanged(VPNConnectionState.Disconnected);
                    return ConnectionErrorType.ConnectionCancelled;
                }
            }
            finally
            {
                BasicLogger.FinishFlow("VPN CONNECT");
            }
        }

        /// <summary>
        /// Refuses to start unless the tunnel's adapter is Down. For example, an adapter still Up
        /// from an earlier session returns Cancelled without any state change.
        /// </summary>
        public override async Task<ConnectionErrorType> ConnectAsync()
        {
            var tunnelName = CreateTunnelName();

            if (_wireGuardTunnelServiceRunner.GetNetworkAdapterStatus(tunnelName) != OperationalStatus.Down)
            {
                Log.Warn("WG connect attempt returns since the tunnel is not Down");
                return ConnectionErrorType.ConnectionCancelled;
            }

            OnStateChanged(VPNConnectionState.Connecting);

            if (IsCancelling())
            {
                OnStateChanged(VPNConnectionState.Disconnected);
                return ConnectionErrorType.ConnectionCancelled;
            }

            _tunnelName = tunnelName;

            // The connect runs on the thread pool, and the caller awaits its result.
            return await Task.Run(async () => await ConnectGenericSvc(tunnelName));
        }

        /// <summary>
        /// The keep-alive failure reason sends its own event tagged with the service id. Any other
        /// non-empty reason is reported as app-initiated together with the reason. A null or empty
        /// reason sends no event.
        /// </summary>
        public override async Task DisconnectAsync(string disconnectReason = null)
        {
            if (disconnectReason == "network|disconnect_keep_alive_fail")
            {
                _eventsReporter.SendEvent(ReportingEvent.BuildNetworkEvent(
                        "network|disconnect_keep_alive_fail",
                        GetConfig().NetworkId,
                        GetConfig().NetworkName,
                        $"{ProtocolType.WireGuard}")
                    .WithServiceId(BasicLogger.LoggerDetails.ServiceId));
            }
            else if (!string.IsNullOrEmpty(disconnectReason))
            {
                _eventsReporter.SendEvent(ReportingEvent.BuildNetworkEvent(
                    "network|disconnect_app_initiated",
                    GetConfig().NetworkId,
                    GetConfig().NetworkName,
                    $"{ProtocolType.WireGuard}",
                    disconnectReason));
            }

            StopOldVpn();
            await Task.Run(StopTunnelAsync);
        }

        /// <summary>
        /// Teardown that always ends in Disconnected, whether it succeeds, returns early or throws.
        /// </summary>
        private async Task StopTunnelAsync()
        {
            try
            {
                OnStateChanged(VPNConnectionState.Disconnecting);

                var cancellationWasRequested = CancelConnectionInInitializedState();

                Log.Trace($"CancelConnectionInInitializedState returned {cancellationWasRequested}");

                // The service was never started, so nothing is left to stop.
                if (cancellationWasRequested)
                {
                    OnStateChanged(VPNConnectionState.Disconnected);
                    return;
                }

                var status = OperationalStatus.Down;
                // When the service is running, the adapter is polled up to 30 times, 1 second
                // apart. When it is not running, the status stays Down.
                if (_wireGuardTunnelServiceRunner.IsTunnelServiceRunning(_tunnelName))
                {
                    for (var i = 0; i < 30; i++)
                    {
                        status = _wireGuardTunnelServiceRunner.GetTunnelAdapterStatus(_tunnelName);
                        if (status == OperationalStatus.Up)
                            break;
                        await Task.Delay(1000);
                    }
                }

                // An adapter that never came Up is left as is, and only the state is completed.
                if (status != OperationalStatus.Up)
                {
                    Log.Info("WG network interface is down. Completing disconnect without stopping the service");
                    OnStateChanged(VPNConnectionState.Disconnected);
                    return;
                }

                // Only a successful termination clears `_isTunnelServiceStarted`.
                if (_wireGuardTunnelServiceRunner.TerminateInstanceOfTunnelDriver(_tunnelName))
                    _isTunnelServiceStarted = false;
                else
                    Log.Error($"Wireguard service stop failed");

                OnStateChanged(VPNConnectionState.Disconnected);
            }
            catch (Exception ex)
            {
                // An InvalidOperationException wrapping a Win32Exception, while the adapter is
                // Down, counts as already stopped.
                if (ex is InvalidOperationException && ex.InnerException is Win32Exception && _wireGuardTunnelServiceRunner.GetNetworkAdapterStatus(_tunnelName) == OperationalStatus.Down)
                {
                    OnStateChanged(VPNConnectionState.Disconnected);
                    return;
                }

                Log.Error(ex, $"Unexpected exception while disconnecting from {GetConfig().DisplayName}");
                OnStateChanged(VPNConnectionState.Disconnected);
                // Any other exception removes every adapter and service matching the product, not
                // only this tunnel's.
                StopExistingProcessesAndRemoveService();
            }
        }

        #endregion

        public override AService CreateSdpService()
        {
            return new WireGuardSdpService((SdpChannel)GetSdpChannel(), GetConfig().NetworkId);
        }

        /// <summary>
        /// Rebuilds the tunnel name from the config instead of using `_tunnelName`, so it still
        /// works after Disconnected has cleared that field. Returns null when no network is
        /// selected.
        /// </summary>
        public override NetworkInterface GetNetworkInterface()
        {
            if (GetConfig() == null)
            {
                Log.Info("GetNetworkInterfaceImpl: network is not selected");
                return null;
            }

            return _wireGuardTunnelServiceRunner.GetNetworkInterface(CreateTunnelName());
        }

        /// <summary>
        /// The uptime is captured before the fire-and-forget report, and nothing is sent when no
        /// reporter has been set. A handshake that was ever received leads to a reconnect; one that
        /// never arrived falls back to restricted mode.
        /// </summary>
        public void ReportHandshakeResult(bool handshakeEverReceived)
        {
            var uptime = GetUptime();
            Task.Run(() => _statusReporter?.ReportVpnConnectionEvent(nameof(ProtocolType.WireGuard),
                handshakeEverReceived,
                uptime,
                false));

            if (handshakeEverReceived)
                GetVpnProviderController().Reconnect("Handshake failure");
            else
            {
                GetVpnProviderController().FallbackToRestricted();
            }
        }

        /// <summary>
        /// Copies the interface index, gateway, LUID and metric of the default route into a new
        /// entry for the detected gateway. The gateway is then reached through the same next hop as
        /// the default route.
        /// </summary>
        private void OnGatewayDetected(GatewayInfo gateway)
        {
            var routeEntry = new RouteEntry(_routeTable);
            routeEntry.SetInterfaceIndex(_defaultRoute.GetInterfaceIndex());
            routeEntry.SetGateway(_defaultRoute.GetGateway());
            routeEntry.SetInterfaceLuid(_defaultRoute.GetInterfaceLuid());
            routeEntry.SetMetric(_defaultRoute.GetMetric());
            var added = routeEntry.Add(gateway.GetAddress(), null, false);
            Log.Info($"Route to gateway {gateway.GetAddress()} added: {added}");
        }
    }
}
