/*
 * Runs one WireGuard tunnel for the selected network. HandleServiceConnected takes the service's
 * connection data and builds the tunnel config text, host routes and DNS choice. ConnectAsync
 * starts the tunnel through tunnelManager, waits for a handshake and then arms a keep-alive timer.
 * DisconnectAsync stops the timer and the tunnel. OnStateChanged does route and endpoint cleanup
 * on each transition. wireGuardConfig is set only in HandleServiceConnected, so ConnectAsync
 * depends on that having run. The tunnelManager object doubles as a lock that keeps tunnelStarted
 * consistent with cancellation, and keepAliveTimer doubles as the lock for keepAliveEnabled.
 */
namespace WireGuardVpn
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.ComponentModel;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.ServiceProcess;
    using System.Text.RegularExpressions;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using PNTvnYaDtdvWxPuDslo;
    using QNnMLiY70RaQU4k5QqF;
    using DorlaTor.Core;
    using DorlaTor.Core.EventReporter;
    using DorlaTor.Core.Extensions;
    using DorlaTor.Core.Ipc.Model;
    using DorlaTor.Core.Misc;
    using DorlaTor.Core.Sdp;
    using DorlaTor.Core.Sdp.Models;
    using DorlaTor.Core.Sdp.Services;
    using DorlaTor.Core.Sdp.Services.Patterns;
    using DorlaTor.Core.Vpn;
    using DorlaTor.Core.WebApiInterface;
    using VPNConfig = DorlaTor.Core.WebApiInterface.WireGuardConfig;
    using WgHost.Tunnel;

    public class WireGuardConnection : QNnMLiY70RaQU4k5QqF.Logger2<VPNConfig>, PNTvnYaDtdvWxPuDslo.IHandshakeFailureHandler
    {
        /// <summary>
        /// Resolved once in the static constructor. RemoveStaleAdapters runs it only when an
        /// adapter has no matching tunnel service.
        /// </summary>
        private static readonly string WgRemoveToolPath;
        /// <summary>
        /// Set to "WG_" in the static constructor. GetTunnelSuffix appends the network id to it,
        /// and RemoveStaleAdapters matches adapter names against it.
        /// </summary>
        public static readonly string InterfacePrefix;

        /// <summary>
        /// Both init routes come from the service connection data in HandleServiceConnected and are
        /// deleted by RemoveInitRoutes when the state becomes Connected.
        /// </summary>
        public string FirstInitRoute;
        public string SecondInitRoute;
        private readonly bEcOfDafKQ0DX66taka.TunnelManager tunnelManager;
        /// <summary>
        /// connectingTunnelName is set before the tunnel starts and is what StopServiceAsync stops.
        /// connectedTunnelName is set only after a handshake and is what the keep-alive probe
        /// reads. OnStateChanged nulls both on Disconnected.
        /// </summary>
        private string connectingTunnelName;
        private string connectedTunnelName;
        private readonly Timer keepAliveTimer;
        /// <summary>
        /// Read and written only through Interlocked, because timer callbacks run on thread-pool
        /// threads.
        /// </summary>
        private long failedKeepAliveChecks;
        /// <summary>
        /// Guarded by lock (keepAliveTimer). ScheduleKeepAlive re-arms the timer only while this is
        /// true.
        /// </summary>
        private bool keepAliveEnabled;
        private IPAddress clientAddress;
        private IPEndPoint gatewayEndpoint;
        private string wireGuardConfig;
        private OBtMCeBlAbGXMBZNGUL.EventReporter eventReporter;
        /// <summary>
        /// Filled as an out argument in HandleServiceConnected. The host routes added for its
        /// off-subnet entries are removed by RemoveDnsRoutes.
        /// </summary>
        private List<DnsAndSubnet> dnsServers;
        /// <summary>
        /// Set inside the tunnelManager lock just before StartTunnelAsync and cleared only after a
        /// successful StopTunnel. CancelConnectionInInitializedState reads it to learn whether a
        /// tunnel may need stopping.
        /// </summary>
        private bool tunnelStarted;
        private prpNl017lMHs08fF23s.ConnectionRegistry connectionRegistry;
        private readonly clM8uV1fLZYPAmFjYmx.ConnectionObserver connectionObserver;

        /// <summary>
        /// For example, prefix "WG_" with NetworkId 42 gives "WG_42". GetTunnelName uses this as
        /// the fixed tail of the tunnel name.
        /// </summary>
        private string GetTunnelSuffix()
        {
            return InterfacePrefix + GetConfig().NetworkId;
        }

        public override ProtocolType GetProtocolType()
        {
            return ProtocolType.WireGuard;
        }

        public override string GetGatewayAddress()
        {
            return base.GetGatewayAddress();
        }

        /// <summary>
        /// The route is added only when the address actually changes, so setting the same value
        /// twice does not add a duplicate route. A value that does not parse as an IP address is
        /// stored without any route.
        /// </summary>
        public override void SetGatewayAddress(string gatewayAddress)
        {
            if (base.GetGatewayAddress() != gatewayAddress)
            {
                base.SetGatewayAddress(gatewayAddress);
                if (IPAddress.TryParse(base.GetGatewayAddress(), out var address))
                {
                    AddGatewayRoute(address);
                }
            }
        }

        public WireGuardConnection(Dt42GZS0p45kNoTg1fu.ConnectionContext context, prpNl017lMHs08fF23s.ConnectionRegistry registry, k5NifLNvnAgEMDgx9mi.NetworkChangeMonitor networkMonitor, yDMFJEbGWN2Rx642uc.SplitTunnelController splitTunnel, clM8uV1fLZYPAmFjYmx.ConnectionObserver observer, ISdpChannel<SdpChannelState> sdpChannel, zKhXonCf1Agg2LhbQsP.ConnectionSettings settings, A1DJuJYD9hLWuBRVsLm.ConnectionNotifier notifier, OBtMCeBlAbGXMBZNGUL.EventReporter reporter, bEcOfDafKQ0DX66taka.TunnelManager tunnels, vuqhN3sjUOjMCXGF94q.PathProvider pathProvider, lt0fWmyeObNnnhG8Two.DiagnosticsCollector diagnostics) : base(context, settings, notifier, sdpChannel, reporter, pathProvider, diagnostics)
        {
            connectionRegistry = registry;
            splitTunnelController = splitTunnel;
            connectionObserver = observer;
            eventReporter = reporter;
            tunnelManager = tunnels;
            tunnelManager.SetHandshakeFailureHandler(this);
            // Due time and period of -1 leave the timer idle until ScheduleKeepAlive calls Change.
            keepAliveTimer = new Timer(OnKeepAliveTimer, null, -1, -1);
            // Appends OnGatewayResolved to whatever handler is already set instead of replacing
            // it.
            SetGatewayResolvedHandler(GetGatewayResolvedHandler() + OnGatewayResolved);
            registry.Register(this);
            networkMonitor.Subscribe(this);
            observer.Attach(this);
        }

        static WireGuardConnection()
        {
            WgRemoveToolPath = DorlaTorProcess.GetAbsolutePath("bin\\wgremove.exe");
            InterfacePrefix = "WG_";
        }

        /// <summary>
        /// Constructing a ServiceController does not query the service. Reading Status does, and it
        /// throws InvalidOperationException when no service has that name, so that read is the
        /// existence test.
        /// </summary>
        private static bool ServiceExists(string serviceName)
        {
            ServiceController serviceController = null;
            try
            {
                serviceController = new ServiceController(serviceName);
                Console.WriteLine(serviceController.Status);
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            finally
            {
                serviceController?.Dispose();
            }
        }

        /// <summary>
        /// Copies mask, metric, interface index and next hop from routeParameters, so the host
        /// route to the resolved gateway uses the same settings as the other routes. The AddRoute
        /// result is only logged.
        /// </summary>
        private void OnGatewayResolved(GatewayInfo gateway)
        {
            RouteCommand routeCommand = new RouteCommand(routeContext);
            routeCommand.SetMask(routeParameters.GetMask());
            routeCommand.SetMetric(routeParameters.GetMetric());
            routeCommand.SetInterfaceIndex(routeParameters.GetInterfaceIndex());
            routeCommand.SetNextHop(routeParameters.GetNextHop());
            bool flag = routeCommand.AddRoute(gateway.GetAddress(), null, false);
            Log.Info($"Route to gateway {gateway.GetAddress()} added: {flag}");
        }

        private string GetConfigFilePath(string tunnelName)
        {
            return Path.Combine(GetConfig().ConfigFileDir, tunnelName + ".conf");
        }

        /// <summary>
        /// Fits the whole file name, including ".conf", into 32 characters. For example, with a
        /// 2-character prefix "P_" and suffix "_WG_42", the budget is 32-2-6-5 = 19. NetworkName
        /// "My Office #1" becomes "My_Office__1", then "My_Office_1", which fits, giving
        /// "P_My_Office_1_WG_42".
        /// </summary>
        private string GetTunnelName()
        {
            string text = DorlaTorProcess.ProductId + "_";
            string text2 = "_" + GetTunnelSuffix();
            int num = 32 - text.Length - text2.Length - ".conf".Length;
            string text3 = Regex.Replace(GetConfig().NetworkName, "[^a-zA-Z0-9]", "_");
            // Collapses the runs of underscores left by the previous replacement into one.
            text3 = Regex.Replace(text3, "_+", "_");
            if (text3.Length > num)
            {
                text3 = text3.Substring(0, num);
            }
            return text + text3 + text2;
        }

        /// <summary>
        /// Announces Disconnecting first. If no tunnel was started, it finishes at once. Otherwise
        /// it polls the interface up to 30 times, one second apart, and calls StopTunnel only if
        /// the interface reports Up. Every path ends in Disconnected.
        /// </summary>
        private async Task StopServiceAsync()
        {
            OnStateChanged(VPNConnectionState.Disconnecting);
            try
            {
                bool flag = CancelConnectionInInitializedState();
                Log.Trace($"CancelConnectionInInitializedState returned {flag}");
                if (flag)
                {
                    OnStateChanged(VPNConnectionState.Disconnected);
                    return;
                }
                // Starts as Down, so a tunnel that is not installed skips polling and takes the
                // no-stop branch.
                OperationalStatus operationalStatus = OperationalStatus.Down;
                if (tunnelManager.IsTunnelInstalled(connectingTunnelName))
                {
                    for (int i = 0; i < 30; i++)
                    {
                        operationalStatus = tunnelManager.GetInterfaceStatus(connectingTunnelName);
                        if (operationalStatus == OperationalStatus.Up)
                        {
                            break;
                        }
                        await Task.Delay(1000);
                    }
                }
                if (operationalStatus != OperationalStatus.Up)
                {
                    Log.Info("WG network interface is down. Completing disconnect without stopping the service");
                    OnStateChanged(VPNConnectionState.Disconnected);
                }
                else
                {
                    if (tunnelManager.StopTunnel(connectingTunnelName))
                    {
                        tunnelStarted = false;
                    }
                    else
                    {
                        Log.Error("Wireguard service stop failed");
                    }
                    OnStateChanged(VPNConnectionState.Disconnected);
                }
            }
            catch (Exception ex)
            {
                // A service-control error wrapping a Win32Exception while the tunnel already
                // reports Down counts as an ordinary disconnect, with no adapter cleanup.
                if (ex is InvalidOperationException && ex.InnerException is Win32Exception && tunnelManager.GetTunnelStatus(connectingTunnelName) == OperationalStatus.Down)
                {
                    OnStateChanged(VPNConnectionState.Disconnected);
                    return;
                }
                Log.Error(ex, $"Unexpected exception while disconnecting from {GetConfig().DisplayName}");
                OnStateChanged(VPNConnectionState.Disconnected);
                // Any other failure also sweeps every adapter that matches the prefix and the
                // product id, not just this tunnel's adapter.
                RemoveStaleAdapters();
            }
        }

        /// <summary>
        /// Takes the same lock as ConnectAsync's check-and-start block, so tunnelStarted is read
        /// either before or after that whole block. True means no tunnel was started and the caller
        /// can finish without stopping anything.
        /// </summary>
        private bool CancelConnectionInInitializedState()
        {
            lock (tunnelManager)
            {
                CancelPendingConnect(true);
                StopConnectTimer();
                return !tunnelStarted;
            }
        }

        /// <summary>
        /// A period of 0 makes each arm fire once. OnKeepAliveTimer re-arms it in its finally
        /// block, giving a 15 s cadence by default, and the flag check lets DisconnectAsync stop
        /// the chain.
        /// </summary>
        private void ScheduleKeepAlive(int delay = 15000)
        {
            lock (keepAliveTimer)
            {
                if (keepAliveEnabled)
                {
                    keepAliveTimer.Change(delay, 0);
                }
            }
        }

        /// <summary>
        /// Errors are logged and not rethrown, so the connect failure paths still go on to report
        /// the error and set Disconnected. tunnelStarted stays true when the stop fails.
        /// </summary>
        private void StopStartedTunnel(string tunnelName)
        {
            try
            {
                if (tunnelManager.StopTunnel(tunnelName))
                {
                    tunnelStarted = false;
                }
                else
                {
                    Log.Error("Wireguard service stop failed");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Wireguard service stop failed");
            }
        }

        /// <summary>
        /// A tick counts a failure when no handshake time is recorded (default DateTime) or the
        /// tunnel's interface cannot be found, and it resets the count on success.
        /// </summary>
        private void OnKeepAliveTimer(object state)
        {
            try
            {
                // The failure count is checked before this tick's probe. With 5 failures at the 15
                // s interval, a reconnect starts about 75 s after probes begin failing. The
                // timer is not re-armed after the reconnect is requested.
                if (KeepAliveFailed())
                {
                    Log.Trace("all keep-alive checks failed calling Reconnect();");
                    ResetKeepAliveFailures();
                    lock (keepAliveTimer)
                    {
                        keepAliveEnabled = false;
                    }
                    GetReconnector().Reconnect("network|disconnect_keep_alive_fail");
                    return;
                }
                if (tunnelManager.GetLastHandshake(connectedTunnelName) == default(DateTime))
                {
                    Log.Trace("handshake is 0");
                    IncrementKeepAliveFailures();
                    return;
                }
                if (GetNetworkInterface() == null)
                {
                    IncrementKeepAliveFailures();
                    return;
                }
                ResetKeepAliveFailures();
            }
            finally
            {
                ScheduleKeepAlive();
            }
        }

        /// <summary>
        /// Five consecutive failed ticks trigger the reconnect in OnKeepAliveTimer.
        /// </summary>
        private bool KeepAliveFailed()
        {
            return Interlocked.Read(ref failedKeepAliveChecks) >= 5;
        }

        private void IncrementKeepAliveFailures()
        {
            Interlocked.Increment(ref failedKeepAliveChecks);
        }

        private void ResetKeepAliveFailures()
        {
            Interlocked.Exchange(ref failedKeepAliveChecks, 0L);
        }

        /// <summary>
        /// Only DNS servers outside the user's subnet received host routes in
        /// HandleServiceConnected, so only those are deleted. The list is cleared so a later
        /// Disconnected does not delete them again.
        /// </summary>
        private void RemoveDnsRoutes()
        {
            if (dnsServers == null || dnsServers.Count == 0)
            {
                return;
            }
            foreach (DnsAndSubnet item in dnsServers)
            {
                if (!item.IsDnsAndUserInSameSubnet)
                {
                    new RouteTable().DeleteRoute(item.DnsIp, NetMasks.GetHostMask(), null);
                }
            }
            dnsServers.Clear();
        }

        /// <summary>
        /// Besides the base cleanup, it deletes the host route to the gateway, but only when the
        /// gateway is a literal IP address.
        /// </summary>
        protected override void RemoveGatewayRoute()
        {
            base.RemoveGatewayRoute();
            if (IPAddress.TryParse(GetGatewayAddress(), out var address))
            {
                bool flag = new RouteTable().DeleteHostRoute(address);
                Log.Info($"Route to gateway {address} removed: {flag}");
            }
        }

        /// <summary>
        /// Both deletions are attempted even if the first fails. The result is true only when both
        /// succeed.
        /// </summary>
        protected bool RemoveInitRoutes()
        {
            bool result = DeleteInitRoute(FirstInitRoute);
            Log.Warn($"Delete route after Wire Guard connected : {FirstInitRoute} result : {result}");
            bool result2 = DeleteInitRoute(SecondInitRoute);
            Log.Warn($"Delete route after Wire Guard connected : {SecondInitRoute} result : {result2}");
            return result && result2;
        }

        /// <summary>
        /// Holding stateLock keeps route cleanup, endpoint bookkeeping and the base notification in
        /// one step relative to other state changes.
        /// </summary>
        protected override void OnStateChanged(VPNConnectionState state)
        {
            lock (stateLock)
            {
                if (state == VPNConnectionState.Connected && HasInitRoutes())
                {
                    if (RemoveInitRoutes())
                    {
                        Log.Info("Wire Guard routes removed successfuly");
                    }
                    else
                    {
                        Log.Warn("Wire Guard failed to remove init routes");
                    }
                }
                // Records this session's gateway endpoint, client address and gateway IP once
                // connected. Disconnected clears them again below.
                if (state == VPNConnectionState.Connected && IPAddress.TryParse(GetGatewayAddress(), out var gatewayAddress))
                {
                    TunnelEndpointStore.Update(gatewayEndpoint, clientAddress, gatewayAddress);
                }
                if (state == VPNConnectionState.Disconnected)
                {
                    connectingTunnelName = null;
                    connectedTunnelName = null;
                    TunnelEndpointStore.Clear();
                    RemoveDnsRoutes();
                }
                base.OnStateChanged(state);
            }
        }

        /// <summary>
        /// flag starts true, meaning the VPN-provided ClientDNS is applied. When the local DNS
        /// check runs and succeeds, the non-IPv6-local branch always clears flag. The IPv6-local
        /// branch clears it only when a host route to at least one off-subnet DNS server is added
        /// through the default gateway. flag is then passed into the tunnel config and decides
        /// whether SetDnsServers is called.
        /// </summary>
        protected override void HandleServiceConnected(object service, ServiceConnectionState state)
        {
            // A null state goes straight to the base handler, with no config built.
            if (state == null)
            {
                base.HandleServiceConnected(service, null);
                return;
            }
            // A state of any other type is logged and dropped without calling the base handler.
            if (!(state is WireGuardServiceConnectionState wireGuardServiceConnectionState))
            {
                Log.Warn($"BUG: content is of a wrong class {state}");
                return;
            }
            bool flag = true;
            if (!ShouldSkipLocalDnsCheck() && NetworkInterfaceHelper.GetDefaultGatewayAndDnsServers(out var defaultGatewayAddress, out dnsServers, out var isLocalIPV6))
            {
                if (isLocalIPV6)
                {
                    IPAddress address = IPAddress.Parse(defaultGatewayAddress);
                    int index;
                    // Routes to the DNS servers go out through the default adapter's interface
                    // index. If that index is unavailable, no routes are added and flag stays
                    // true.
                    bool data = NetworkInterfaceHelper.TryGetNetworkInterfaceIndex(NetworkInterfaceHelper.GetDefaultNetworkAdapter(), out index);
                    if (data)
                    {
                        foreach (DnsAndSubnet item in dnsServers)
                        {
                            if (!item.IsDnsAndUserInSameSubnet && new RouteTable().AddRoute(item.DnsIp, NetMasks.GetHostMask(), address, index))
                            {
                                flag = false;
                                Log.Warn("Local dns is used by wireguard instead of vpn-provided. Dns=" + item.DnsIp.ToString() + ", Gateway=" + defaultGatewayAddress);
                            }
                        }
                    }
                    if ((!data || flag) && isLocalIPV6 || dnsServers.Count == 0)
                    {
                        Log.Warn("Local dns cannot be used: route addition to dns failed");
                    }
                }
                else
                {
                    flag = false;
                    if (dnsServers.Count > 0)
                    {
                        foreach (DnsAndSubnet item2 in dnsServers)
                        {
                            Log.Warn("Local dns is used by wireguard instead of vpn-provided. Dns=" + item2.DnsIp.ToString() + ", Gateway=" + defaultGatewayAddress);
                        }
                    }
                }
            }
            // These routes are deleted later by RemoveInitRoutes once the state becomes Connected.
            FirstInitRoute = wireGuardServiceConnectionState.Connection.FirstInitRouteForWG;
            SecondInitRoute = wireGuardServiceConnectionState.Connection.SecondfInitRouteForWG;
            IWireguardService wireguardService = (IWireguardService)service;
            // The config text combines the service's client private key, the split-tunneling
            // settings, whether any FQDNs are configured, and the DNS choice made above.
            wireGuardConfig = wireGuardServiceConnectionState.Connection.ToWireguardConfig(wireguardService.ClientPrivateKey, GetConfig().SplitTunnelingEnabled, GetConfig().SplitTunnelingExclusionMode, GetConfig().SplitTunnelingFQDNs.Any(), flag);
            if (flag)
            {
                SetDnsServers(wireGuardServiceConnectionState.Connection.ClientDNS);
            }
            // clientAddress and gatewayEndpoint change only when parsing succeeds. Otherwise they
            // keep their previous values, which OnStateChanged later stores.
            if (IpNetwork.TryParse(wireGuardServiceConnectionState.Connection.ClientAddress, out var clientNetwork))
            {
                clientAddress = clientNetwork.GetAddress();
            }
            if (IPEndPoint.TryParse(wireGuardServiceConnectionState.Connection.GatewayEndpoint, out var ipe))
            {
                gatewayEndpoint = ipe;
            }
            // Adds the host route to the gateway address reported in the state, alongside any
            // route added by SetGatewayAddress.
            if (IPAddress.TryParse(state.IpAddress, out var ipa))
            {
                AddGatewayRoute(ipa);
            }
            base.HandleServiceConnected(service, state);
        }

        protected override string GetProtocolName()
        {
            return "wireguard";
        }

        public override xLFAiiE18qinPCclkt3.ConfigResult GetConnectionInfo(Location location)
        {
            return BuildConnectionInfo(location.WireGuardConfig);
        }

        /// <summary>
        /// Refuses to start unless the tunnel status is Down, and then returns NA without changing
        /// state. The rest runs on the thread pool and returns None only after a handshake. Every
        /// failure returns NA.
        /// </summary>
        public override async Task<ConnectionErrorType> ConnectAsync()
        {
            string tunnelName = GetTunnelName();
            if (tunnelManager.GetTunnelStatus(tunnelName) != OperationalStatus.Down)
            {
                Log.Warn("WG connect attempt returns since the tunnel is not Down");
                return ConnectionErrorType.NA;
            }
            OnStateChanged(VPNConnectionState.Connecting);
            if (IsCancelled())
            {
                OnStateChanged(VPNConnectionState.Disconnected);
                return ConnectionErrorType.NA;
            }
            connectingTunnelName = tunnelName;
            var result = await Task.Run(async delegate
            {
                try
                {
                    BasicLogger.StartFlow("VPN CONNECT");
                    // Split tunneling is started before the tunnel only in exclusion mode, and the
                    // connect aborts if it did not become active.
                    if (GetConfig().SplitTunnelingEnabled && GetConfig().SplitTunnelingExclusionMode)
                    {
                        await StartSplitTunnelingAsync();
                        if (!IsSplitTunnelingActive())
                        {
                            Log.Info("Change state to Stopped due to the failure to start split tunneling.");
                            OnStateChanged(VPNConnectionState.Disconnected);
                            return ConnectionErrorType.NA;
                        }
                    }
                    if (!PrepareConnection())
                    {
                        OnStateChanged(VPNConnectionState.Disconnected);
                        return ConnectionErrorType.NA;
                    }
                    Task startTask;
                    // Checking cancellation and setting tunnelStarted under the tunnelManager lock
                    // pairs with CancelConnectionInInitializedState, so a concurrent disconnect
                    // sees either no start or a flagged start that it must stop.
                    lock (tunnelManager)
                    {
                        if (IsCancelled())
                        {
                            // Returns without setting Disconnected, leaving the state change to
                            // the disconnect path.
                            return ConnectionErrorType.NA;
                        }
                        tunnelStarted = true;
                        startTask = tunnelManager.StartTunnelAsync(tunnelName, GetConfigFilePath(tunnelName), wireGuardConfig);
                    }
                    await startTask;
                    BasicLogger.Info("VPN CONNECT", 3, "WireGuard Connection initiated");
                    // The cancel predicate lets a disconnect end the wait early. The IsCancelled
                    // check below then returns NA without stopping the tunnel, leaving that to
                    // StopServiceAsync.
                    if (tunnelManager.WaitForHandshake(tunnelName, () => IsCancelled()))
                    {
                        connectedTunnelName = tunnelName;
                        OnStateChanged(VPNConnectionState.Connected);
                        ResetKeepAliveFailures();
                        lock (keepAliveTimer)
                        {
                            keepAliveEnabled = true;
                        }
                        // The first probe comes 30 s after connecting, and later probes come at
                        // the 15 s default.
                        ScheduleKeepAlive(30000);
                        return ConnectionErrorType.None;
                    }
                    if (IsCancelled())
                    {
                        return ConnectionErrorType.NA;
                    }
                    BasicLogger.Error("VPN CONNECT", 3, "Failed connect to WireGuard instance", null);
                    StopStartedTunnel(tunnelName);
                    await ReportConnectionErrorAsync(ConnectionErrorType.NA);
                    OnStateChanged(VPNConnectionState.Disconnected);
                    return ConnectionErrorType.NA;
                }
                catch (Exception ex)
                {
                    if (IsCancelled())
                    {
                        Log.Info(ex, "Exception during connect, ignoring because it's cancelled");
                        return ConnectionErrorType.NA;
                    }
                    Log.Error(ex, $"Unexpected exception while connecting to {GetConfig().DisplayName}");
                    // The tunnel is stopped only if the start was reached, that is, the exception
                    // came after tunnelStarted was set.
                    if (tunnelStarted)
                    {
                        StopStartedTunnel(tunnelName);
                    }
                    await ReportConnectionErrorAsync(ConnectionErrorType.NA);
                    OnStateChanged(VPNConnectionState.Disconnected);
                    return ConnectionErrorType.NA;
                }
                finally
                {
                    BasicLogger.FinishFlow("VPN CONNECT");
                }
            });
            return result;
        }

        /// <summary>
        /// The keep-alive failure reason gets its own event tagged with the service id. Any other
        /// non-empty reason is reported as app-initiated along with the reason, and a null or empty
        /// reason reports nothing.
        /// </summary>
        public override async Task DisconnectAsync(string disconnectReason = null)
        {
            if (disconnectReason == "network|disconnect_keep_alive_fail")
            {
                eventReporter.Report(DorlaTor.Core.EventReporter.ReportingEvent.BuildNetworkEvent("network|disconnect_keep_alive_fail", GetConfig().NetworkId, GetConfig().NetworkName, $"{ProtocolType.WireGuard}").WithServiceId(BasicLogger.LoggerDetails.ServiceId));
            }
            else if (!string.IsNullOrEmpty(disconnectReason))
            {
                eventReporter.Report(DorlaTor.Core.EventReporter.ReportingEvent.BuildNetworkEvent("network|disconnect_app_initiated", GetConfig().NetworkId, GetConfig().NetworkName, $"{ProtocolType.WireGuard}", disconnectReason));
            }
            Log.Debug("Disabling keep-alive checks");
            // Clearing the flag and the timer together under the lock stops a tick that is already
            // running from re-arming, because ScheduleKeepAlive checks the flag under the same
            // lock.
            lock (keepAliveTimer)
            {
                keepAliveEnabled = false;
                keepAliveTimer.Change(-1, -1);
            }
            StopConnectTimer();
            await Task.Run(StopServiceAsync);
        }

        public override AService CreateService()
        {
            return new WireguardService((SdpChannel)GetSdpChannel(), GetConfig().NetworkId);
        }

        /// <summary>
        /// Recomputes the tunnel name from the current config on every call, so the result follows
        /// the selected network rather than connectingTunnelName.
        /// </summary>
        public override NetworkInterface GetNetworkInterface()
        {
            if (GetConfig() == null)
            {
                Log.Info("GetNetworkInterfaceImpl: network is not selected");
                return null;
            }
            return tunnelManager.GetNetworkInterface(GetTunnelName());
        }

        /// <summary>
        /// For each adapter whose name contains both the prefix and the product id, ignoring case,
        /// it removes the tunnel service named "WireGuardTunnel$" plus the adapter name if that
        /// service exists. Otherwise it runs the removal tool with "remove wireguard", the same
        /// arguments for every adapter, and counts success only when the tool runs and its output
        /// is not "No devices were removed.".
        /// </summary>
        public static void RemoveStaleAdapters()
        {
            NetworkInterfaceHelper.GetAllInterfaces().Select((NetworkInterface i) => i.Name).Where(delegate (string n)
            {
                if (n.Contains(InterfacePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    return n.Contains(DorlaTorProcess.ProductId, StringComparison.OrdinalIgnoreCase);
                }
                return false;
            })
                .ToList()
                .ForEach(delegate (string n)
                {
                    if (ServiceExists("WireGuardTunnel$" + n))
                    {
                        Log.Info("Uninstalling WG tunnel service: " + n);
                        Service.Remove(n, true);
                        return;
                    }
                    ProcessExecutionDetails details = default;
                    if (ProcessExtensions.TryExecute(WgRemoveToolPath, new string[2] { "remove", "wireguard" }, ref details, null, false, true, null, true, int.MaxValue, 1, false) && !(details.Output == "No devices were removed."))
                    {
                        Log.Info("Successfully removed WG adapter from devices using devcon");
                    }
                    else
                    {
                        Log.Warn("Can't uninstall WG network interface: " + n);
                    }
                });
        }

        /// <summary>
        /// Called through the handler registered with tunnelManager in the constructor. It requests
        /// a reconnect directly, independent of the keep-alive failure count.
        /// </summary>
        public void OnHandshakeFailure()
        {
            GetReconnector().Reconnect("Handshake failure");
        }
    }
}
