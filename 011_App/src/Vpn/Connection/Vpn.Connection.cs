/*
 * Manages one VPN connection type's lifecycle by tying the chosen network's config, the SDP
 * service that hands out gateway details and credentials, and host networking changes to each
 * connection state. ConnectAndGetError picks a registered config and hands off to the subclass,
 * and WaitForSdpService blocks until OnSdpServiceOpened2 fills in gateway, port, protocol and
 * credentials. Each state change goes through OnStateChanged, which in turn drives
 * OnConnectionStateChangedAsync and HandleStateChanged. The Connected state adjusts interface
 * metrics, IPv6, DNS suffixes, firewall rules, split tunneling and latency polling, and
 * Disconnected undoes them. The connections dictionary is locked for every read and write, and a
 * static semaphore lets only one SDP open run at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Vpn.Connection
{
    /// <summary>
    /// Subclasses supply the service name, protocol, adapter, SDP service factory, connect-result
    /// wait and disconnect; this base owns the shared state and the reactions to state changes.
    /// </summary>
    public abstract class VpnConnectionBase<TConfig> : VpnControl.IVpnConnection, ConfigAccess.IVpnConfigProvider
        where TConfig : DorlaTor.Core.Vpn.VPNConfigBase
    {
        /// <summary>
        /// Static, so one semaphore per closed generic type is shared by every connection instance
        /// of that config type; it has a count of one and allows one OpenSdpServiceAsync at a time.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim sdpOpenLock;
        protected static readonly NLog.Logger Log;
        /// <summary>
        /// Starts at the constructor default and is replaced by the port the SDP service reports
        /// when it opens, if that port is not null.
        /// </summary>
        private int port;
        private string protocol;
        private EventSubscriptions.IEventRegistry eventRegistry;
        /// <summary>
        /// Read only in HandleStateChanged, where the current user profile's DnsLeakFix flag
        /// decides whether DNS suffixes are rewritten.
        /// </summary>
        private readonly ProfileSync.UserProfileManager userProfileManager;
        protected readonly NetworkChecks.INetworkChecker networkChecker;
        private readonly Routing.RouteTable routeTable;
        protected readonly DorlaTor.Core.INetworkInterfaceHelper networkInterfaceHelper;
        private readonly Identification.IIdentifiable identifiable;
        private readonly SnapshotReporting.ConfigSnapshotReporter snapshotReporter;
        /// <summary>
        /// Holds the token source for the pending network-category task; the Connected handler
        /// replaces it and DisconnectVpn cancels it.
        /// </summary>
        private System.Threading.CancellationTokenSource splitTunnelCts;
        /// <summary>
        /// Created anew on each Connected state and cancelled on Disconnected; the latency polling
        /// loop runs until it is cancelled.
        /// </summary>
        private System.Threading.CancellationTokenSource latencyCts;
        /// <summary>
        /// Filled on Connected, either from the gateway override or from the VPN interface's IPv4
        /// gateways; split-tunnel inclusion routes use the first usable entry.
        /// </summary>
        private System.Collections.Generic.List<System.Net.IPAddress> gatewayAddresses;
        /// <summary>
        /// Written by SetPrivateIp and read by GetAccountName, both fenced with memory barriers
        /// because the SDP open callback and other threads use it.
        /// </summary>
        private string serverAddress;
        /// <summary>
        /// A long holding 0 or 1 so Interlocked.Read and Interlocked.Exchange can update it
        /// atomically.
        /// </summary>
        private long disconnectRequested;
        /// <summary>
        /// Created by each OpenSdpServiceAsync run. OnSdpServiceOpened2 completes it, and
        /// CancelSdpOpenWait cancels it, which ends the wait.
        /// </summary>
        private System.Threading.Tasks.TaskCompletionSource sdpServiceOpenTcs;
        /// <summary>
        /// True until the first Connected state of this instance, so the startup-to-connection time
        /// event is reported once per instance.
        /// </summary>
        private bool isFirstConnection;
        private readonly System.Diagnostics.Stopwatch connectionStopwatch;
        protected readonly VpnConnectionControl.VpnConnectionStateMachine stateMachine;
        /// <summary>
        /// Original metrics of the physical interfaces that CheckAndFixMetrics raised;
        /// RestoreMetrics writes them back and empties the list.
        /// </summary>
        private System.Collections.Generic.List<MetricOverride> metricOverrides;
        /// <summary>
        /// Set by IsRestrictedConnection and by the WireGuard fallback check on Connected, cleared
        /// on Disconnected, and returned by IsLoggedIn.
        /// </summary>
        private bool isRestricted;
        /// <summary>
        /// Registered configs keyed by NetworkId; every access locks this dictionary.
        /// </summary>
        protected readonly System.Collections.Generic.Dictionary<string, TConfig> connections;
        /// <summary>
        /// Default physical-side IPv6 controller; OnInitializing disables IPv6 through it and the
        /// Disconnected handler re-enables it.
        /// </summary>
        protected readonly Ipv6Management.Ipv6NicController splitTunnelStateA;
        /// <summary>
        /// Default VPN-side IPv6 controller, used on Connected to disable IPv6 on the VPN
        /// interface.
        /// </summary>
        protected readonly Ipv6Management.Ipv6NicController splitTunnelStateB;
        protected DnsResolution.DnsResolver sdpServiceFactory;
        protected readonly Networking.Routes.INetworkManager connectionEvents;
        protected DorlaTor.Agent.Analytics.YarkonEventReporter eventReporter;
        protected SwgAgent.SwgManager networkLock;
        /// <summary>
        /// Set after the state-change handlers run for Connected; GetConnectionDuration measures
        /// from it.
        /// </summary>
        protected System.DateTime connectedAt;
        private DorlaTor.Core.INetworkAdapter vpnInterface;
        private DorlaTor.Core.Sdp.ISdpChannel<DorlaTor.Core.Sdp.SdpChannelState> sdpChannel;
        private TConfig currentConfig;
        private VpnServices.IVpnService statusSink;
        private System.Action<NetworkEvents.IpAddressEventArgs> gatewayChanged;
        private string gatewayRegion;
        private string gatewayPublicIp;
        private string gatewayCountryCode;
        private System.Threading.Tasks.Task routingTask;
        private bool splitTunnelExcludeActive;
        private bool userTriggered;
        private bool initiatedFromTrustedNetwork;
        private string gatewayDns;
        private string gatewayOverride;
        private bool autoConnectEnabled;
        /// <summary>
        /// Subscriber list mutated only through the compare-exchange loops in AddStateChanged and
        /// RemoveStateChanged.
        /// </summary>
        private System.EventHandler<VpnEvents.VpnStateChangedEventArgs> stateChanged;
        /// <summary>
        /// Holds the suffix search order from before the first rewrite while connected; null means
        /// nothing is waiting to be restored.
        /// </summary>
        private string[] savedDnsSuffixes;
        protected object syncRoot;

        protected abstract string GetServiceName();
        public string GetConnectionName() { return GetServiceName(); }

        public abstract DorlaTor.Core.Ipc.Model.ProtocolType GetProtocolType();

        public abstract ConnectionResults.ApplyResult ResolveGateway(DorlaTor.Core.WebApiInterface.Location location);

        public abstract System.Threading.Tasks.Task<DorlaTor.Core.Vpn.ConnectionErrorType> WaitForConnectionResult();

        public abstract System.Threading.Tasks.Task DisconnectAsync(string reason = null);

        public abstract DorlaTor.Core.Sdp.Services.Patterns.AService CreateSdpService();

        public abstract DorlaTor.Core.INetworkAdapter GetVpnAdapter();

        /// <summary>
        /// Explicit interface method, so callers holding the provider interface get the current
        /// config typed as the base config class.
        /// </summary>
        DorlaTor.Core.Vpn.VPNConfigBase ConfigAccess.IVpnConfigProvider.GetVpnConfig()
        {
            return GetCurrentConfig();
        }

        /// <summary>
        /// Reports time since the last Connected state, because OnStateChanged restarts the
        /// stopwatch there and stops it on Disconnected.
        /// </summary>
        public System.TimeSpan GetConnectionElapsed() { return connectionStopwatch.Elapsed; }
        internal void SetMetricOverrides(System.Collections.Generic.List<MetricOverride> value) { metricOverrides = value; }
        internal System.Collections.Generic.List<MetricOverride> GetMetricOverrides() { return metricOverrides; }
        protected DorlaTor.Core.INetworkAdapter GetVpnInterface() { return vpnInterface; }
        protected void SetVpnInterface(DorlaTor.Core.INetworkAdapter value) { vpnInterface = value; }
        protected DorlaTor.Core.Sdp.ISdpChannel<DorlaTor.Core.Sdp.SdpChannelState> GetSdpChannel() { return sdpChannel; }
        protected void SetSdpChannel(DorlaTor.Core.Sdp.ISdpChannel<DorlaTor.Core.Sdp.SdpChannelState> value) { sdpChannel = value; }
        protected virtual Ipv6Control.IIpv6Controller GetPhysicalIpv6Controller() { return splitTunnelStateA; }
        protected virtual Ipv6Control.IIpv6Controller GetVpnIpv6Controller() { return splitTunnelStateB; }
        protected virtual System.Net.IPAddress GetClientAddress() { return null; }
        public int GetPort() { return port; }
        public string GetConnectionProtocol() { return protocol; }
        public TConfig GetCurrentConfig() { return currentConfig; }
        public void SetCurrentConfig(TConfig config) { currentConfig = config; }
        public VpnServices.IVpnService GetStatusSink() { return statusSink; }
        public void SetStatusSink(VpnServices.IVpnService value) { statusSink = value; }
        public System.Action<NetworkEvents.IpAddressEventArgs> GetGatewayChanged() { return gatewayChanged; }
        public void SetGatewayChanged(System.Action<NetworkEvents.IpAddressEventArgs> value) { gatewayChanged = value; }
        public string GetDeviceIdentifier() { return gatewayRegion; }
        public void SetGatewayRegion(string value) { gatewayRegion = value; }
        public string GetGatewayPublicIp() { return gatewayPublicIp; }
        public void SetGatewayPublicIp(string value) { gatewayPublicIp = value; }
        public string GetGatewayCountryCode() { return gatewayCountryCode; }
        public void SetGatewayCountryCode(string value) { gatewayCountryCode = value; }
        public System.Threading.Tasks.Task GetRoutingTask() { return routingTask; }
        public void SetRoutingTask(System.Threading.Tasks.Task value) { routingTask = value; }
        public bool GetSplitTunnelExcludeActive() { return splitTunnelExcludeActive; }
        public void SetSplitTunnelExcludeActive(bool value) { splitTunnelExcludeActive = value; }
        public bool GetUserTriggered() { return userTriggered; }
        public void SetUserTriggered(bool value) { userTriggered = value; }
        public bool GetInitiatedFromTrustedNetwork() { return initiatedFromTrustedNetwork; }
        public void SetInitiatedFromTrustedNetwork(bool value) { initiatedFromTrustedNetwork = value; }
        public string GetGatewayDns() { return gatewayDns; }
        protected void SetGatewayDns(string value) { gatewayDns = value; }
        public string GetGatewayOverride() { return gatewayOverride; }
        protected void SetGatewayOverride(string value) { gatewayOverride = value; }

        /// <summary>
        /// The full fences around the read keep it from being reordered or cached, so a thread sees
        /// the value most recently published by SetPrivateIp.
        /// </summary>
        public virtual string GetAccountName()
        {
            System.Threading.Thread.MemoryBarrier();
            string address = serverAddress;
            System.Threading.Thread.MemoryBarrier();
            return address;
        }

        /// <summary>
        /// Fences on both sides of the write publish the address that the SDP open callback stores
        /// for other threads, for example the latency pinger.
        /// </summary>
        public virtual void SetPrivateIp(string value)
        {
            System.Threading.Thread.MemoryBarrier();
            serverAddress = value;
            System.Threading.Thread.MemoryBarrier();
        }

        public bool IsAutoConnectEnabled() { return autoConnectEnabled; }
        public void SetAutoConnectEnabled(bool value) { autoConnectEnabled = value; }
        /// <summary>
        /// Throws if no config has been selected yet, because it reads the current config with no
        /// null check.
        /// </summary>
        public bool IsPublicNetworkConfig() { return GetCurrentConfig().IsPublicNetwork; }
        public System.Collections.Generic.List<System.Net.IPAddress> GetGatewayAddresses() { return gatewayAddresses; }
        /// <summary>
        /// Compares against 1 because SetDisconnectRequested stores true as 1 and false as 0.
        /// </summary>
        public bool IsDisconnectRequested() { return System.Threading.Interlocked.Read(in disconnectRequested) == 1L; }
        public void SetDisconnectRequested(bool value) { System.Threading.Interlocked.Exchange(ref disconnectRequested, value ? 1L : 0L); }

        /// <summary>
        /// Looks up or creates the cached SDP service for the current NetworkId with
        /// CreateSdpService as the factory. It clears a leftover close-after-opening flag so the
        /// new open is not shut straight away, and marks the service as the one being opened.
        /// </summary>
        protected virtual DorlaTor.Core.Sdp.Services.Patterns.IAService GetOrCreateSdpService()
        {
            var (service, connectionState) = DorlaTor.Core.Sdp.SdpServicesCache.GetOrAddSdpService(GetCurrentConfig().NetworkId, CreateSdpService, GetServiceName());
            if (service.CloseSdpServiceAfterOpening)
            {
                Log.Info("Found AService with CloseSdpServiceAfterOpening = true, resetting");
                service.CloseSdpServiceAfterOpening = false;
            }
            DorlaTor.Core.Sdp.SdpServicesCache.SetOpeningService(GetCurrentConfig().NetworkId, connectionState);
            return service;
        }

        /// <summary>
        /// Adds a handler without a lock: it builds the combined delegate from a snapshot and swaps
        /// it in only if the field still holds that snapshot, retrying when another thread changed
        /// it in between.
        /// </summary>
        public void AddStateChanged(System.EventHandler<VpnEvents.VpnStateChangedEventArgs> handler)
        {
            System.EventHandler<VpnEvents.VpnStateChangedEventArgs> current = stateChanged;
            System.EventHandler<VpnEvents.VpnStateChangedEventArgs> previous;
            do
            {
                previous = current;
                var combined = (System.EventHandler<VpnEvents.VpnStateChangedEventArgs>)System.Delegate.Combine(previous, handler);
                current = System.Threading.Interlocked.CompareExchange(ref stateChanged, combined, previous);
            } while (current != previous);
        }

        /// <summary>
        /// Same compare-exchange retry loop as AddStateChanged, but with Delegate.Remove; removing
        /// a handler that is not subscribed leaves the list as it was.
        /// </summary>
        public void RemoveStateChanged(System.EventHandler<VpnEvents.VpnStateChangedEventArgs> handler)
        {
            System.EventHandler<VpnEvents.VpnStateChangedEventArgs> current = stateChanged;
            System.EventHandler<VpnEvents.VpnStateChangedEventArgs> previous;
            do
            {
                previous = current;
                var remaining = (System.EventHandler<VpnEvents.VpnStateChangedEventArgs>)System.Delegate.Remove(previous, handler);
                current = System.Threading.Interlocked.CompareExchange(ref stateChanged, remaining, previous);
            } while (current != previous);
        }

        /// <summary>
        /// Sets defaults before storing dependencies. The port and protocol stay at these values
        /// until an SDP open reports its own, and the route table is built around the same network
        /// checker.
        /// </summary>
        public VpnConnectionBase(SwgAgent.SwgManager swgManager, Networking.Routes.INetworkManager networkManager, EventSubscriptions.IEventRegistry registry, Identification.IIdentifiable identifier, DorlaTor.Core.Sdp.ISdpChannel<DorlaTor.Core.Sdp.SdpChannelState> channel, DorlaTor.Agent.Analytics.YarkonEventReporter reporter, ProfileSync.UserProfileManager profileManager, NetworkChecks.INetworkChecker checker, DorlaTor.Core.INetworkInterfaceHelper interfaceHelper, VpnConnectionControl.VpnConnectionStateMachine connectionStateMachine, SnapshotReporting.ConfigSnapshotReporter configSnapshotReporter)
        {
            port = 1194;
            protocol = "udp";
            splitTunnelCts = new System.Threading.CancellationTokenSource();
            gatewayAddresses = new System.Collections.Generic.List<System.Net.IPAddress>();
            isFirstConnection = true;
            connectionStopwatch = new System.Diagnostics.Stopwatch();
            connections = new System.Collections.Generic.Dictionary<string, TConfig>();
            splitTunnelStateA = new Ipv6Management.Ipv6NicController();
            splitTunnelStateB = new Ipv6Management.Ipv6NicController();
            syncRoot = new object();
            SetSdpChannel(channel);
            eventReporter = reporter;
            networkLock = swgManager;
            connectionEvents = networkManager;
            eventRegistry = registry;
            identifiable = identifier;
            userProfileManager = profileManager;
            networkChecker = checker;
            routeTable = new Routing.RouteTable(checker);
            networkInterfaceHelper = interfaceHelper;
            stateMachine = connectionStateMachine;
            snapshotReporter = configSnapshotReporter;
        }

        /// <summary>
        /// Creates the shared open semaphore with one slot and the class logger once per closed
        /// generic type.
        /// </summary>
        static VpnConnectionBase()
        {
            sdpOpenLock = new System.Threading.SemaphoreSlim(1);
            Log = NLog.LogManager.GetCurrentClassLogger();
        }

        /// <summary>
        /// Runs on the Connecting state and waits up to 30 seconds for the default adapter to come
        /// up. If it comes up and split tunneling is off, IPv6 on it is disabled; the Disconnected
        /// handler re-enables it.
        /// </summary>
        private void OnInitializing()
        {
            DorlaTor.Core.INetworkAdapter adapter = WaitForDefaultAdapter();
            if (adapter == null)
            {
                Log.Warn("Failed waiting for default interface to startup");
                return;
            }

            try
            {
                if (!GetCurrentConfig().SplitTunnelingEnabled)
                {
                    GetPhysicalIpv6Controller().DisableIpv6(adapter);
                }
            }
            catch (System.Exception ex)
            {
                Log.Error(ex, "Error in OnInitializing()");
            }
        }

        /// <summary>
        /// Removes any address that appears in the proactive monitor's probe list, so probe targets
        /// never enter split-tunnel CIDR lists; a null input yields an empty array.
        /// </summary>
        private static string[] FilterProbeAddresses(string[] addresses)
        {
            if (addresses == null)
            {
                return new string[0];
            }

            return addresses.Where(c => !ProactiveMonitoring.ProactiveMonitorManager.ProbeAddresses.Contains(c)).ToArray();
        }

        /// <summary>
        /// Returns false with no manager. Otherwise it passes the local address, MTU, VPN gateway
        /// and interface index to the manager together with a split-tunnel section built from the
        /// config. A null gateway becomes IPAddress.None, and null FQDN or updatable-object lists
        /// become empty arrays.
        /// </summary>
        protected virtual async System.Threading.Tasks.Task<bool> ApplySplitTunnelRoutes(DorlaTor.Core.Vpn.VPNConfigBase cfg, System.Net.IPAddress vpnGatewayAddress, int vpnInterfaceIndex)
        {
            if (networkLock == null)
            {
                return false;
            }

            return await networkLock.StartSplitTunnelingAsync(
                connectionEvents.GetLocalAddress(),
                vpnGatewayAddress ?? System.Net.IPAddress.None,
                connectionEvents.GetMtu(),
                vpnInterfaceIndex,
                new TunnelingConfiguration.TunnelingSection
                {
                    SplitTunneling = new FeatureSettingsModel.FeatureSettings
                    {
                        Enabled = cfg.SplitTunnelingEnabled,
                        Attributes = new global::Agent.EndpointPolicy.EndpointPolicy2
                        {
                            // Both CIDR lists go through FilterProbeAddresses; the FQDN and
                            // updatable-object lists are passed as given.
                            CidrSharedObjects = FilterProbeAddresses(cfg.SplitTunnelingDestinations),
                            FqdnSharedObjects = cfg.SplitTunnelingFQDNs ?? new string[0],
                            UpdatableObjectIds = cfg.SplitTunnelingUpdatableObjects ?? new string[0],
                            CidrExceptions = FilterProbeAddresses(cfg.SplitTunnelingCidrExceptions),
                            ExclusionMode = cfg.SplitTunnelingExclusionMode
                        }
                    }
                });
        }

        /// <summary>
        /// Makes sure the VPN route wins by giving it a lower metric than every other Up interface.
        /// For example, with a VPN metric of 5 and a physical metric of 3, the check 3 &lt;= 5
        /// holds, so the physical interface is set to 8 and 3 is recorded for restore. A physical
        /// metric of 7 is left alone.
        /// </summary>
        private void CheckAndFixMetrics()
        {
            Log.Info("CheckAndFixMetrics for " + GetCurrentConfig().DisplayName);
            DorlaTor.Core.INetworkAdapter vpnAdapter = GetVpnAdapter();
            // Starts a fresh list on each call, so entries from an earlier Connected that were not
            // restored are no longer tracked.
            SetMetricOverrides(new System.Collections.Generic.List<MetricOverride>());

            if (DorlaTor.Core.NetworkInterfaceHelper.TryGetNetworkInterfaceIndex(vpnAdapter, out int vpnIdx))
            {
                uint vpnLowestMetric = IpRouting.RouteManager.GetInterfaceMetric((uint)vpnIdx);

                foreach (DorlaTor.Core.INetworkAdapter physnetworkInterface in networkInterfaceHelper.GetAllInterfaces())
                {
                    // Skips the VPN adapter itself, interfaces that are not Up, and interfaces
                    // whose index cannot be read.
                    if (!physnetworkInterface.Id.Equals(vpnAdapter.Id) && physnetworkInterface.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                        DorlaTor.Core.NetworkInterfaceHelper.TryGetNetworkInterfaceIndex(physnetworkInterface, out int ifIdx))
                    {
                        uint physLowestMetric = IpRouting.RouteManager.GetInterfaceMetric((uint)ifIdx);

                        if (physLowestMetric <= vpnLowestMetric)
                        {
                            Log.Warn($"Interface \"{physnetworkInterface.Name}\" has metric: {physLowestMetric} <= {vpnLowestMetric}");
                            // Adding the two metrics keeps the result strictly above the VPN
                            // metric even when the physical metric is 0.
                            networkInterfaceHelper.SetInterfaceMetric(physnetworkInterface.Name, vpnLowestMetric + physLowestMetric);
                            MetricOverride tmpmitti = new MetricOverride
                            {
                                InterfaceName = physnetworkInterface.Name,
                                Metric = physLowestMetric
                            };
                            GetMetricOverrides().Add(tmpmitti);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes each saved original metric back by interface name, then empties the list; it does
        /// nothing when the list is null or empty.
        /// </summary>
        private void RestoreMetrics()
        {
            if (GetMetricOverrides()?.Count > 0)
            {
                foreach (MetricOverride netinfo in GetMetricOverrides())
                {
                    networkInterfaceHelper.SetInterfaceMetric(netinfo.InterfaceName, netinfo.Metric);
                }
                SetMetricOverrides(new System.Collections.Generic.List<MetricOverride>());
            }
        }

        /// <summary>
        /// Reports SdpClosedError when the service closed with an error object, and
        /// ConnectionWasCanceled when it closed without one.
        /// </summary>
        private void OnSdpServiceClosed(object sender, DorlaTor.Core.Sdp.Models.ServiceConnectionError error)
        {
            if (error != null)
            {
                GetStatusSink().OnConnectionError(DorlaTor.Core.Vpn.ConnectionErrorType.SdpClosedError);
            }
            else
            {
                GetStatusSink().OnConnectionError(DorlaTor.Core.Vpn.ConnectionErrorType.ConnectionWasCanceled);
            }
        }

        /// <summary>
        /// Returns an empty sequence and logs a warning when the adapter has no DNS addresses, so
        /// callers can enumerate without a null check.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Net.IPAddress> GetDnsAddresses(DorlaTor.Core.INetworkAdapter adapter)
        {
            System.Collections.Generic.IReadOnlyList<System.Net.IPAddress> items = adapter.DnsAddresses;
            if (items == null || items.Count == 0)
            {
                Log.Warn("No dns addresses found on NetworkInterface " + adapter.Description);
                return System.Array.Empty<System.Net.IPAddress>();
            }
            return items;
        }

        /// <summary>
        /// Treats the connection as restricted when RunHealthCheck returns false, stores the answer
        /// in isRestricted and returns it.
        /// </summary>
        public bool IsRestrictedConnection()
        {
            bool restricted = !RunHealthCheck();
            Log.Info($"Is restricted connection: {restricted}");
            isRestricted = restricted;
            return restricted;
        }

        /// <summary>
        /// Tries the default health-check event first and counts it as passed only when it finishes
        /// within 3 seconds with the result "Success". If it does not, the 443 variant is tried.
        /// The method returns false only when that second check succeeds, and true in every other
        /// outcome, including when both checks fail.
        /// </summary>
        private bool RunHealthCheck()
        {
            var tmpEvent = DorlaTor.Core.EventReporter.ReportingEvent.BuildEvent("health_check", "health_check");
            string result = PerformHealthCheckWithTimeout(tmpEvent, out bool success);

            if (!success || result != "Success")
            {
                Log.Warn("YarkonHealthCheck high port failed or timed out after 3 seconds.");

                var evt443 = DorlaTor.Core.EventReporter.ReportingEvent.BuildEvent("health_check_443", "health_check_443");
                string result443 = PerformHealthCheckWithTimeout(evt443, out bool success443);

                Log.Info("Health check event standard 443 port result: " + result443);

                if (success443 && result443 == "Success")
                {
                    return false;
                }
                return true;
            }

            Log.Info("Health check event result: " + result);
            return true;
        }

        /// <summary>
        /// Runs the serialization on the thread pool and waits at most 3 seconds. On timeout,
        /// success is false and result is normally still null. If every inner exception is a
        /// NetworkException, success is set true and null is returned, so the caller still sees a
        /// result other than "Success".
        /// </summary>
        private string PerformHealthCheckWithTimeout(DorlaTor.Core.EventReporter.ReportingEvent evt, out bool success)
        {
            string result = null;
            var serializeTask = System.Threading.Tasks.Task.Run(() => result = eventReporter.SerializeEvent(evt));
            try
            {
                success = serializeTask.Wait(TimeSpan.FromSeconds(3));
            }
            catch (AggregateException ae) when (ae.InnerExceptions.All(e => e is Networking.NetworkException))
            {
                Log.Warn(ae.InnerException, "Yarkon health probe rejected before reaching the wire");
                success = true;
                return null;
            }
            return result;
        }

        /// <summary>
        /// Clears the disconnect flag, then selects the registered config under the lock. An
        /// unknown id throws ConnectionIsNotInList. A null isUserTriggered keeps the previous
        /// user-triggered value, and the trusted-network flag comes from the event registry.
        /// </summary>
        public async System.Threading.Tasks.Task<DorlaTor.Core.Vpn.ConnectionErrorType> ConnectAndGetError(string networkId, System.Nullable<bool> isUserTriggered)
        {
            Log.Trace("Connecting to: " + networkId);
            SetDisconnectRequested(value: false);
            TConfig config;
            try
            {
                lock (connections)
                {
                    if (!connections.TryGetValue(networkId, out config))
                    {
                        Log.Error("Connect request failed, reason: connection with id " + networkId + " not found");
                        throw DorlaTor.Core.InterProcCommunication.ConnectionAttemptErrorCodeExtensions.ToException(DorlaTor.Core.InterProcCommunication.ConnectionAttemptErrorCode.ConnectionIsNotInList, null);
                    }

                    SetCurrentConfig(config);
                    if (isUserTriggered.HasValue)
                    {
                        SetUserTriggered(isUserTriggered.Value);
                    }
                    SetInitiatedFromTrustedNetwork(eventRegistry.IsEnabled());
                }
                // A DisconnectVpn that arrived while the config was being selected sets the flag
                // back to true, and the attempt ends here as canceled.
                if (IsDisconnectRequested())
                {
                    return DorlaTor.Core.Vpn.ConnectionErrorType.ConnectionWasCanceled;
                }

                // Starts exclusion-mode split tunneling in the background when the config asks for
                // it, then waits for the subclass to report the connection outcome.
                await ApplyRoutingTableAsync();
                return await WaitForConnectionResult();
            }
            catch (System.Exception ex)
            {
                // Every failure is reported as a connect-failure event. Exceptions other than
                // ConnectionAttemptException are rethrown wrapped as InternalError, and
                // ConnectionAttemptException passes through unchanged.
                eventReporter.ReportEvent(DorlaTor.Core.EventReporter.ReportingEvent.BuildNetworkEvent("network|connect_failure", networkId, "", null, null).WithException(ex, string.Empty, "Vpn connection error"));
                if (ex is not DorlaTor.Core.InterProcCommunication.ConnectionAttemptException)
                {
                    Log.Error(ex);
                    throw DorlaTor.Core.InterProcCommunication.ConnectionAttemptErrorCodeExtensions.ToException(DorlaTor.Core.InterProcCommunication.ConnectionAttemptErrorCode.InternalError, ex);
                }
                throw;
            }
        }

        /// <summary>
        /// Returns quietly when no config was ever selected. Otherwise the order is: cancel the
        /// pending network-category task, run the OnBeforeDisconnect hook, let the subclass
        /// disconnect, and reinitialize the network manager. Then it reports app-initiated
        /// disconnects, closes the SDP service and cancels any pending SDP open wait.
        /// </summary>
        public async System.Threading.Tasks.Task DisconnectVpn(DorlaTor.Core.Ipc.Service.DisconnectVpnArgs args)
        {
            try
            {
                TConfig currentConfig = GetCurrentConfig();
                if (currentConfig == null)
                {
                    Log.Info("CurrentConfig is null, skipping disconnect");
                    return;
                }
                Log.Trace("Disconnecting from: " + currentConfig.NetworkId);
                Log.Info(Zenrora.CrossSolution.Logging.LogIdentity.Disconnect(1) + "Disconnect from network request");
                Log.Trace($"Disconnect reason: {args.disconnectReason} (userTriggered: {args.userTriggered})");
                splitTunnelCts?.Cancel();
                OnBeforeDisconnect();
                Log.Info(Zenrora.CrossSolution.Logging.LogIdentity.Disconnect(2) + "VPN Disconnection initiated");
                Log.Trace("Network Id: " + currentConfig.NetworkId + "; Gateway Ip: " + GetAccountName() + "; Protocol type: " + GetProtocolType());
                await DisconnectAsync(null);
                connectionEvents.Initialize();
                if (!args.userTriggered)
                {
                    eventReporter.ReportEvent(DorlaTor.Core.EventReporter.ReportingEvent.BuildNetworkEvent("network|disconnect_app_initiated", GetCurrentConfig().NetworkId, GetCurrentConfig().DisplayName, $"{GetProtocolType()}", args.disconnectReason));
                }
                CleanupSdpService(GetCurrentConfig());
                // Cancelling the open wait wakes an OpenSdpServiceAsync still blocked on the open
                // result, so it cleans up instead of waiting for an open that will not come.
                CancelSdpOpenWait();
            }
            catch (System.Exception ex)
            {
                Log.Error(ex, "Disconnect request failed");
                throw;
            }
        }

        /// <summary>
        /// Sets the VPN adapter's network category to Private, either at once if the adapter is
        /// already identified or once identification happens. The wait for identification is
        /// bounded by the passed token, which the Connected handler gives a 5-minute timeout.
        /// Failures are logged and never thrown.
        /// </summary>
        private async System.Threading.Tasks.Task SetNetworkCategoryAsync(System.Threading.CancellationTokenSource cts)
        {
            DorlaTor.Core.INetworkAdapter adapter = GetVpnAdapter();
            if (adapter == null)
            {
                Log.Warn(GetCurrentConfig().DisplayName + " - Could not set network category to Private due to VPN network interface not being found.");
                return;
            }

            try
            {
                using (var categoryManager = new NetworkCategorySetter.NetworkCategoryManager())
                {
                    bool result;
                    if (categoryManager.IsNetworkIdentified(adapter.Id))
                    {
                        Log.Info(GetCurrentConfig().DisplayName + " - Adapter identified, setting network category to Private.");
                        result = categoryManager.SetNetworkCategory(NetworkListComInterop.NetworkListInterfaces.NetworkCategory.Private, adapter.Id);
                    }
                    else
                    {
                        Log.Info(GetCurrentConfig().DisplayName + " - Adapter not identified, waiting for identification...");
                        result = await categoryManager.SetCategoryOnIdentificationEventAsync(adapter, NetworkListComInterop.NetworkListInterfaces.NetworkCategory.Private, cts.Token);
                    }

                    if (result)
                    {
                        Log.Info(GetCurrentConfig().DisplayName + " - Network category was set to private successfully");
                    }
                    else
                    {
                        Log.Warn(GetCurrentConfig().DisplayName + " - Failed to set network category to Private.");
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.Error(ex, GetCurrentConfig().DisplayName + " - Failed to set network category to Private");
            }
        }

        /// <summary>
        /// Works on a copy, so the config's array is not reordered. The machine's primary domain
        /// suffix is moved to the front if present, the result is applied as the system search
        /// order, and the order in place before is returned so it can be restored later.
        /// </summary>
        private string[] ApplyDnsSuffixes(string[] suffixes)
        {
            suffixes = suffixes.ToArray();
            string primaryDnsSuffix = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
            MoveToFront(suffixes, (string suffix) => suffix.Equals(primaryDnsSuffix, StringComparison.OrdinalIgnoreCase));
            string[] previousSuffixes = networkInterfaceHelper.GetDnsSuffixSearchOrder();
            networkInterfaceHelper.SetDnsSuffixSearchOrder(suffixes);
            return previousSuffixes;
        }

        /// <summary>
        /// Moves the first matching element to index 0 and shifts the elements before it right by
        /// one, keeping their order. For example, ["a","corp","b"] with a match on "corp" (index 1)
        /// becomes ["corp","a","b"]. It returns false for an empty array or no match.
        /// </summary>
        private static bool MoveToFront<T>(T[] items, System.Predicate<T> match)
        {
            if (items.Length == 0)
            {
                return false;
            }

            int matchIndex = System.Array.FindIndex(items, match);
            if (matchIndex == -1)
            {
                return false;
            }

            T matchedItem = items[matchIndex];
            // Array.Copy handles the overlapping source and destination ranges, so the shift does
            // not overwrite elements before they are moved.
            System.Array.Copy(items, 0, items, 1, matchIndex);
            items[0] = matchedItem;
            return true;
        }

        /// <summary>
        /// Pings the address from GetAccountName three times and averages the round-trip times of
        /// replies that are not null. For example, replies of 20, 30 and 40 ms give 90 / 3 = 30 ms.
        /// The average is only written to the trace log.
        /// </summary>
        private void MeasureLatency()
        {
            long tempTotalTime = 0L;
            long successCount = 0L;
            
            for (int i = 0; i < 3; i++)
            {
                System.Net.NetworkInformation.Ping pingSender = new System.Net.NetworkInformation.Ping();
                System.Net.NetworkInformation.PingReply reply = pingSender.Send(GetAccountName());
                if (reply != null)
                {
                    tempTotalTime += reply.RoundtripTime;
                    successCount++;
                }
            }
            
            if (successCount > 0)
            {
                tempTotalTime /= successCount;
                Log.Trace($"ping latency to {GetAccountName()} after {successCount} attempts: {tempTotalTime}ms");
            }
        }

        /// <summary>
        /// Returns false at once if another open holds the semaphore after a 1 ms try. Otherwise it
        /// waits for the SDP channel, clears any previous service, opens the cached or new service
        /// and blocks until the open result completes.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> OpenSdpServiceAsync()
        {
            if (!sdpOpenLock.Wait(1))
            {
                Log.Warn("Duplicate attempt to call service.open, exiting");
                return false;
            }

            try
            {
                // Continuations run asynchronously, so completing this source from
                // OnSdpServiceOpened2 does not run the rest of this method inline on the callback
                // thread.
                sdpServiceOpenTcs = new System.Threading.Tasks.TaskCompletionSource(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
                var cts = new System.Threading.CancellationTokenSource();
                // When the open wait is cancelled or faulted, these continuations cancel the local
                // token, which ends the channel waits below early.
                sdpServiceOpenTcs.Task.ContinueWith(t => cts.Cancel(), System.Threading.Tasks.TaskContinuationOptions.OnlyOnCanceled);
                sdpServiceOpenTcs.Task.ContinueWith(t => cts.Cancel(), System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);

                if (!await GetSdpChannel().WhenOpenedAndCanSend(cts.Token))
                {
                    Log.Info("Cannot open sdp service - channel is not open");
                    return false;
                }

                Log.Trace($"{GetCurrentConfig().DisplayName} continues OpenSdpServiceAsync on SDP channel opened");

                // Closes any service left over from an earlier attempt before opening, which can
                // briefly disturb the channel; the second channel wait below covers that.
                CleanupSdpService(GetCurrentConfig());

                if (!await GetSdpChannel().WhenOpened(cts.Token))
                {
                    Log.Info("Cannot open sdp service - channel closed during cleanup");
                    return false;
                }

                if (cts.IsCancellationRequested)
                {
                    Log.Info($"SdpServiceOpenTcs was cancelled, skipping Open");
                    return false;
                }

                DorlaTor.Core.Sdp.Services.Patterns.IAService sdpService = GetOrCreateSdpService();
                // Removing the handlers before adding them keeps exactly one subscription from
                // this instance when a cached service is reused.
                sdpService.Opened -= this.OnSdpServiceOpened2;
                sdpService.Opened += this.OnSdpServiceOpened2;
                sdpService.ClosedBySdpc -= this.OnSdpServiceClosed;
                sdpService.ClosedBySdpc += this.OnSdpServiceClosed;
                // The domain name is passed only for public-network configs; other configs pass
                // null.
                await sdpService.Open(IsPublicNetworkConfig() ? GetCurrentConfig().DomainName : null);

                try
                {
                    // Completes when OnSdpServiceOpened2 sets the result. If CancelSdpOpenWait
                    // cancelled it, the await throws after the finally below has cleaned up the
                    // half-open service.
                    await sdpServiceOpenTcs.Task;
                }
                finally
                {
                    if (!sdpServiceOpenTcs.Task.IsCompletedSuccessfully)
                    {
                        Log.Info("SdpServiceOpenTcs was cancelled, cleaning up...");
                        CleanupSdpService(GetCurrentConfig());
                    }
                }
                return true;
            }
            finally
            {
                // Released on every path after a successful Wait, including early returns and
                // exceptions.
                sdpOpenLock.Release();
            }
        }

        private string GetIdentifier()
        {
            return identifiable?.GetIdentifier();
        }

        /// <summary>
        /// Adds or replaces the config under its NetworkId. Updating a network other than the
        /// current one needs no action. For the current one, the old config decides: a reconnect
        /// comes first, then a split-tunnel host refresh, else no action. A new id returns
        /// NewConnectionAdded.
        /// </summary>
        protected ConnectionResults.ApplyResult RegisterConnection(TConfig config)
        {
            lock (connections)
            {
                if (connections.TryGetValue(config.NetworkId, out var existingConfig))
                {
                    Log.Trace("Updating connection: " + existingConfig.DisplayName);
                    connections[config.NetworkId] = config;
                    if (GetCurrentConfig()?.NetworkId != config.NetworkId)
                    {
                        return ConnectionResults.ApplyResult.CurrentConnectionUpdateResult_NoActionRequired;
                    }
                    if (existingConfig.IsReconnectNeeded(config))
                    {
                        return ConnectionResults.ApplyResult.CurrentConnectionUpdateResult_ReconnectNeeded;
                    }
                    if (existingConfig.IsSplitTunnelRefreshSufficient(config))
                    {
                        return ConnectionResults.ApplyResult.CurrentConnectionUpdateResult_RefreshSplitTunnelingHostsIpMap;
                    }
                    return ConnectionResults.ApplyResult.CurrentConnectionUpdateResult_NoActionRequired;
                }

                Log.Trace("Adding new connection: " + config.NetworkId);
                connections[config.NetworkId] = config;
                return ConnectionResults.ApplyResult.NewConnectionAdded;
            }
        }

        /// <summary>
        /// Applies a rule group for name resolution: a block rule on port 53 with no address,
        /// limited to IPv6. When the address parses as an IP, it also adds a DNS rule mapping the
        /// config's domain name to that IP and an outbound application-layer allow rule to it.
        /// </summary>
        protected virtual void ResolveNetworkRules(TConfig config, string address)
        {
            NetworkFilterRules.FilterRule dnsRule = Netfilter.Firewall.NetfilterRuleManager.CreateBlockIpRule(null, 53, "P81NetworkResolution");
            dnsRule.AddressFamily = DorlaTor.Service.NetworkFiltering.NfAddressFamily.InterNetworkV6;
            var rules = new List<MetadataLabels.ILabeled>
            {
                dnsRule
            };

            if (!string.IsNullOrEmpty(address) && System.Net.IPAddress.TryParse(address, out var ip))
            {
                rules.Add(Netfilter.Firewall.NetfilterRuleManager.CreateDnsRuleInfo(config.DomainName, ip, "P81NetworkResolution"));
                rules.Add(Netfilter.Firewall.NetfilterRuleManager.CreateAllowRule(ip, 0, "P81NetworkResolution", null, DorlaTor.Service.NetworkFiltering.NfRuleLayerLevel.Application, DorlaTor.Service.NetworkFiltering.NfRuleDirection.Outbound));
            }

            // The whole group is removed by HandleStateChanged when the state becomes
            // Disconnecting or Disconnected.
            Netfilter.Firewall.NetfilterRuleManager.ApplyRules(rules, true);
        }

        /// <summary>
        /// Only exclusion-mode split tunneling starts here, before the tunnel is up; inclusion mode
        /// waits for Connected. The task is stored so WaitSdpOpenedAsync can await it.
        /// </summary>
        protected virtual async System.Threading.Tasks.Task ApplyRoutingTableAsync()
        {
            if (GetCurrentConfig().SplitTunnelingEnabled && GetCurrentConfig().SplitTunnelingExclusionMode)
            {
                SetRoutingTask(System.Threading.Tasks.Task.Run(StartSplitTunnelExcludeAsync));
            }
        }

        /// <summary>
        /// Applies exclusion routes with no VPN gateway (IPAddress.None) and index -1, records
        /// whether that worked, and reports start, then end or failure, events.
        /// </summary>
        private async System.Threading.Tasks.Task StartSplitTunnelExcludeAsync()
        {
            Log.Info($"Starting split-tunneling because of OnConnecting and exclusionMode={GetCurrentConfig().SplitTunnelingExclusionMode}");
            eventReporter.ReportEvent(DorlaTor.Core.EventReporters.ReportingEventV2.BuildNetworkSplitExcludeStartEvent(System.DateTime.UtcNow));
            SetSplitTunnelExcludeActive(await ApplySplitTunnelRoutes(GetCurrentConfig(), System.Net.IPAddress.None, -1));
            networkChecker.LogNetworkState(true, null);
            if (GetSplitTunnelExcludeActive())
            {
                eventReporter.ReportEvent(DorlaTor.Core.EventReporters.ReportingEventV2.BuildNetworkSplitExcludeEndEvent(System.DateTime.UtcNow));
            }
            else
            {
                eventReporter.ReportEvent(DorlaTor.Core.EventReporters.ReportingEventV2.BuildNetworkSplitExcludeFailedEvent(System.DateTime.UtcNow, DorlaTor.Core.EventReporters.ErrorExtractor.Get(DorlaTor.Core.EventReporters.ConnectionError.SplitTunnelingFailed)));
            }
        }

        /// <summary>
        /// Hook that DisconnectVpn calls before the subclass disconnect; it does nothing in the
        /// base class.
        /// </summary>
        protected virtual void OnBeforeDisconnect()
        {
        }

        /// <summary>
        /// Returns true only when the CIDR parses and the route manager finds it in the same
        /// network for the given interface; a CIDR that fails to parse yields false. No route is
        /// added here.
        /// </summary>
        protected bool TryAddRoute(string cidr, System.Nullable<int> interfaceIndex = default)
        {
            bool isInSameNetwork = false;
            IpRouting.RouteManager routeManager = new IpRouting.RouteManager();
            (System.Net.IPAddress subnet, System.Net.IPAddress netmask) = ParseSubnetAndNetmask(cidr);
            if (subnet != null && netmask != null)
            {
                isInSameNetwork = routeManager.IsInSameNetwork(subnet, netmask, interfaceIndex);
            }
            return isInSameNetwork;
        }

        /// <summary>
        /// Polls the default adapter with SpinWait for up to 30 seconds and returns it only once it
        /// is Up; on timeout it returns null.
        /// </summary>
        protected virtual DorlaTor.Core.INetworkAdapter WaitForDefaultAdapter()
        {
            DorlaTor.Core.INetworkAdapter defaultAdapter = null;
            bool isAdapterUp = System.Threading.SpinWait.SpinUntil(delegate
            {
                defaultAdapter = networkInterfaceHelper.GetDefaultNetworkAdapter();
                return defaultAdapter?.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up;
            }, TimeSpan.FromSeconds(30.0));
            return isAdapterUp ? defaultAdapter : null;
        }

        /// <summary>
        /// Captures the config first so the cleanup on the thread pool closes that network's
        /// service even if the current config changes meanwhile. Cleanup errors are logged, and the
        /// failure event is then built from the current config with the error type and stack trace.
        /// </summary>
        protected async System.Threading.Tasks.Task OnConnectionErrorAsync(DorlaTor.Core.Vpn.ConnectionErrorType errorType)
        {
            TConfig currentConfig = GetCurrentConfig();
            await System.Threading.Tasks.Task.Run(delegate
            {
                try
                {
                    CleanupSdpService(currentConfig);
                }
                catch (System.Exception ex)
                {
                    Log.Error(ex, "Unexpected exception in OnConnectionError");
                }
            });
            eventReporter.ReportEvent(DorlaTor.Core.EventReporter.SnowplowEventExtensions.WithErrorAndCallStack(DorlaTor.Core.EventReporter.ReportingEvent.BuildNetworkEvent("network|connect_failure", GetCurrentConfig().NetworkId, GetCurrentConfig().NetworkName, GetCurrentConfig().Protocol, null), errorType.ToString(), "OnConnectionError", Environment.StackTrace, "Vpn connection error"));
        }

        /// <summary>
        /// Runs the state-specific work first, then the async split-tunnel handler (not awaited,
        /// since it returns void), then HandleStateChanged, then the subscribers. connectedAt is
        /// set last, so subscribers to a Connected change still see the previous connection time.
        /// </summary>
        protected virtual void OnStateChanged(DorlaTor.Core.Vpn.VPNConnectionState state)
        {
            Log.Trace($"OnStateChanged({state})");
            switch (state)
            {
                case DorlaTor.Core.Vpn.VPNConnectionState.Connecting:
                    OnInitializing();
                    break;
                case DorlaTor.Core.Vpn.VPNConnectionState.Connected:
                {
                    // A new token source for each Connected state; the loop started below reads
                    // this field, and Disconnected cancels it.
                    latencyCts = new System.Threading.CancellationTokenSource();
                    SetVpnInterface(GetVpnAdapter());
                    connectionStopwatch.Restart();
                    if (GetGatewayOverride() != null)
                    {
                        // IPAddress.Parse throws on a malformed override, so an override must be a
                        // literal IP address.
                        gatewayAddresses = new List<System.Net.IPAddress> { System.Net.IPAddress.Parse(GetGatewayOverride()) };
                    }
                    else
                    {
                        gatewayAddresses = networkInterfaceHelper.GetGatewayAddresses(GetVpnInterface(), System.Net.Sockets.AddressFamily.InterNetwork);
                    }

                    if (GetVpnInterface() != null)
                    {
                        Log.Info($"Disable ipv6 for vpn interface: {GetVpnInterface().Name}, connection: {GetCurrentConfig().NetworkId} (deferred)");
                        var vpnIfaceCaptured = GetVpnInterface();
                        // IPv6 is disabled on the VPN interface on the thread pool so the state
                        // change is not held up; the interface is captured first so a later change
                        // to the field does not redirect it.
                        Task.Run(() =>
                        {
                            try
                            {
                                GetVpnIpv6Controller()?.DisableIpv6(vpnIfaceCaptured);
                            }
                            catch (Exception ex)
                            {
                                Log.Warn(ex, $"Deferred DisableIpv6 on VPN interface {vpnIfaceCaptured.Name} failed");
                            }
                        });
                    }
                    else
                    {
                        Log.Info("Cannot disable ipv6 for vpn interface (no interface found for connection: " + GetCurrentConfig().NetworkId + ")");
                    }

                    if (isFirstConnection)
                    {
                        isFirstConnection = false;
                        // Stops the host's uptime stopwatch on the first Connected of this
                        // instance and reports that time as startup-to-connection.
                        Agent.Host.ServiceHost2.UptimeStopwatch.Stop();
                        double elapsedTimeToConnectMs = Agent.Host.ServiceHost2.UptimeStopwatch.ElapsedMilliseconds;
                        eventReporter.ReportEvent(DorlaTor.Core.EventReporter.ReportingEvent.BuildStartupToConnectionTimeEvent(elapsedTimeToConnectMs));
                    }

                    // The resume stopwatch runs only after a wake-up, so the awake-to-connect time
                    // is reported once per resume.
                    if (Agent.Host.ServiceHost2.ResumeStopwatch.IsRunning)
                    {
                        Agent.Host.ServiceHost2.ResumeStopwatch.Stop();
                        double elapsedTimeToConnectMs = Agent.Host.ServiceHost2.ResumeStopwatch.ElapsedMilliseconds;
                        eventReporter.ReportEvent(DorlaTor.Core.EventReporter.ReportingEvent.BuildAwakeToConnectTimeEvent(elapsedTimeToConnectMs));
                    }

                    // Starts latency polling 10 seconds after connecting. Each pass measures
                    // latency, logs any error and sleeps on the token's wait handle, so cancelling
                    // it on Disconnected ends the wait and the loop at once.
                    System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(10L)).ContinueWith(new Func<System.Threading.Tasks.Task, System.Threading.Tasks.Task>(delegate
                    {
                        return System.Threading.Tasks.Task.Run(() =>
                        {
                            while (!latencyCts.IsCancellationRequested)
                            {
                                try
                                {
                                    MeasureLatency();
                                }
                                catch (System.Exception ex)
                                {
                                    Log.Error(ex, "Error measuring latency: " + ex.Message);
                                }

                                // A missing config or an interval of 0 or less falls back to 600
                                // seconds between measurements.
                                int pollingInterval = DorlaTor.Core.WebApiInterface.WebApi.AppConfig?.LatencyMeasurementPollingInterval ?? 0;
                                if (pollingInterval <= 0) pollingInterval = 600;

                                latencyCts.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(pollingInterval));
                            }
                        });
                    }));
                    break;
                }
                case DorlaTor.Core.Vpn.VPNConnectionState.Disconnected:
                    // The stopwatch runs only between Connected and Disconnected, so connection
                    // duration is reported once per connection.
                    if (connectionStopwatch.IsRunning)
                    {
                        connectionStopwatch.Stop();
                        double elapsedTimeToConnectMs = connectionStopwatch.ElapsedMilliseconds;
                        eventReporter.ReportEvent(DorlaTor.Core.EventReporter.ReportingEvent.BuildConnectToDisconnectTimeEvent(elapsedTimeToConnectMs));
                    }
                    latencyCts?.Cancel();
                    break;
            }
            
            OnConnectionStateChangedAsync(state);
            HandleStateChanged(state);

            // Takes a snapshot of the delegate, so handlers added or removed during the raise do
            // not affect this call.
            System.EventHandler<VpnEvents.VpnStateChangedEventArgs> eventHandler = stateChanged;
            if (eventHandler != null)
            {
                VpnConnectionBase<TConfig> tmponject = this;
                VpnEvents.VpnStateChangedEventArgs tmpEv = new VpnEvents.VpnStateChangedEventArgs();
                tmpEv.SetState(state);
                eventHandler(tmponject, tmpEv);
            }

            if (state == DorlaTor.Core.Vpn.VPNConnectionState.Connected)
            {
                connectedAt = DateTime.Now;
            }
        }

        /// <summary>
        /// Does nothing when no handler is set.
        /// </summary>
        protected void RaiseGatewayChanged(System.Net.IPAddress address)
        {
            GetGatewayChanged()?.Invoke(new NetworkEvents.IpAddressEventArgs(address));
        }

        /// <summary>
        /// Waits up to the timeout for any running SDP open to finish, and releases the slot at
        /// once if it gets it, so it never holds the lock. It returns true whether or not the wait
        /// timed out, and false only if waiting threw.
        /// </summary>
        protected bool WaitSdpOpenLock(System.TimeSpan timeout)
        {
            try
            {
                if (sdpOpenLock.Wait(timeout))
                {
                    sdpOpenLock.Release();
                }
                return true;
            }
            catch (System.Exception ex)
            {
                Log.Error(ex, "Failed waiting for an sdp service open lock");
            }
            return false;
        }

        /// <summary>
        /// Blocks the calling thread until OpenSdpServiceAsync finishes. Any exception, including
        /// the one from a cancelled open wait, is logged and becomes false.
        /// </summary>
        protected bool WaitForSdpService()
        {
            bool result;
            try
            {
                Log.Info(GetCurrentConfig().DisplayName + " waiting on SDP service " + GetHashCode());
                result = OpenSdpServiceAsync().GetAwaiter().GetResult();
            }
            catch (System.Exception ex)
            {
                Log.Error(ex, "Exception while opening Sdp Service.");
                result = false;
            }
            Log.Info($"{GetCurrentConfig().DisplayName} completed wait SDP service. Opened={result} . {GetHashCode()}");
            return result;
        }

        /// <summary>
        /// Waits for any exclusion-mode routing task started by ApplyRoutingTableAsync and clears
        /// it, so later calls do not wait again; it always returns true.
        /// </summary>
        protected async System.Threading.Tasks.Task<bool> WaitSdpOpenedAsync()
        {
            if (GetRoutingTask() != null)
            {
                await GetRoutingTask();
                Log.Info("Completed routing table update.");
                SetRoutingTask(null);
            }
            return true;
        }

        /// <summary>
        /// Cancels the current open wait if there is one. TrySetCanceled returns false when the
        /// wait has already completed or been cancelled, and that result is only logged.
        /// </summary>
        protected void CancelSdpOpenWait()
        {
            var tcs = sdpServiceOpenTcs;
            if (tcs == null)
            {
                return;
            }

            var result = tcs.TrySetCanceled();
            Log.Info($"Cancelling SdpService open wait. Canceled={result}");
        }

        /// <summary>
        /// Clears the cache's opening mark only when it still points at this service. The cast to
        /// AService throws for other implementations; that error is caught and logged.
        /// </summary>
        protected virtual void ClearOpeningService(string networkId, DorlaTor.Core.Sdp.Services.Patterns.IAService service)
        {
            try
            {
                DorlaTor.Core.Sdp.SdpServicesCache.ClearOpeningServiceIfMatches(networkId, (DorlaTor.Core.Sdp.Services.Patterns.AService)service);
            }
            catch (System.Exception ex)
            {
                Log.Error(ex, "Unexpected exception while clearing opening service.");
            }
        }

        /// <summary>
        /// Copies the gateway address, region, country code and public IP from the open state.
        /// Gateway DNS is taken only when it is still empty, since CleanupSdpService clears it.
        /// Port and protocol keep their old values when the state has none.
        /// </summary>
        protected virtual void OnSdpServiceOpened2(object sender, DorlaTor.Core.Sdp.Models.ServiceConnectionState state)
        {
            Log.Trace("OnSdpServiceOpened()");
            var conn = GetSdpChannel().Connection;
            var sessionSecret = conn.SessionSecret;
            Log.Trace($"Connection = 0x{conn.GetHashCode():X8}, hasSessionSecret={sessionSecret != null}");
            SetPrivateIp(state?.IpAddress);
            SetGatewayRegion(state?.ServiceConnection?.GatewayRegion?.Name);
            SetGatewayCountryCode(state?.ServiceConnection?.GatewayRegion?.CountryCode);
            SetGatewayPublicIp(state?.ServiceConnection?.GatewayPublicIp);
            if (string.IsNullOrEmpty(GetGatewayDns()))
            {
                SetGatewayDns(state?.ServiceConnection?.GatewayDNS);
            }

            port = state?.ServiceConnection?.Port ?? port;
            protocol = state?.ServiceConnection?.Protocol ?? protocol;
            Log.Info($"Updated ServiceConnection port {port} and protocol {protocol} from OnSdpServiceConnectionUpdate");

            // The access key from the service connection wins and the session secret's key is the
            // fallback; the password is overwritten only when the session secret has a secret key.
            GetCurrentConfig().VpnUsername = (state?.ServiceConnection?.AccessKey) ?? sessionSecret?.AccessKey;
            var secretKey = sessionSecret?.SecretKey;
            if (secretKey != null)
            {
                GetCurrentConfig().VpnPassword = secretKey;
            }

            // Firewall rules are applied for the new gateway address before the open wait is
            // released, so they exist when OpenSdpServiceAsync returns.
            ResolveNetworkRules(GetCurrentConfig(), GetAccountName());
            snapshotReporter?.ReportConnectionSnapshot(state, GetCurrentConfig());
            // Completes the wait in OpenSdpServiceAsync; TrySetResult does nothing if the wait was
            // already cancelled.
            sdpServiceOpenTcs.TrySetResult();
            Log.Trace($"{GetCurrentConfig().DisplayName} OnSdpServiceOpened ({GetAccountName()}, hasUsername={!string.IsNullOrEmpty(GetCurrentConfig().VpnUsername)}, hasPassword={!string.IsNullOrEmpty(GetCurrentConfig().VpnPassword)})");
        }

        /// <summary>
        /// Uses the third tuple item of the default adapter information as the interface index; -1
        /// means none was found and triggers a network state log.
        /// </summary>
        internal int GetPhysicalInterfaceIndex()
        {
            int interfaceIndex = networkInterfaceHelper.GetDefaultAdapterInformation().Item3;
            Log.Trace($"Physical interface index: {interfaceIndex}");
            if (interfaceIndex == -1)
            {
                networkChecker.LogNetworkState(true, null);
            }
            return interfaceIndex;
        }

        /// <summary>
        /// Uses the first tuple item as the gateway address. When it is null, it logs the network
        /// state and returns IPAddress.None instead of null.
        /// </summary>
        internal System.Net.IPAddress GetPhysicalGateway()
        {
            var info = networkInterfaceHelper.GetDefaultAdapterInformation();
            if (info.Item1 != null)
            {
                Log.Trace($"Physical gateway address: {info.Item1}");
                return info.Item1;
            }
            Log.Warn("Failed to retrieve physical gateway address.");
            networkChecker.LogNetworkState(true, null);
            return System.Net.IPAddress.None;
        }

        /// <summary>
        /// Async void, so OnStateChanged does not wait for it; code after the first await runs
        /// later, and exceptions are not seen by the caller.
        /// </summary>
        internal async void OnConnectionStateChangedAsync(DorlaTor.Core.Vpn.VPNConnectionState newState)
        {
            Log.Info($"OnConnectionStateChanged: {GetCurrentConfig().DisplayName} {newState}");
            switch (newState)
            {
                case DorlaTor.Core.Vpn.VPNConnectionState.Disconnected:
                    // Disconnected stops split tunneling of either mode and re-enables IPv6 on the
                    // physical side, undoing OnInitializing.
                    if (networkLock != null)
                    {
                        await networkLock.StopSplitTunnelingAsync();
                    }
                    GetPhysicalIpv6Controller().ReenableIpv6();
                    networkChecker.LogNetworkState(true, null);
                    break;

                case DorlaTor.Core.Vpn.VPNConnectionState.Reconnecting:
                    // Only inclusion mode is stopped while reconnecting; exclusion-mode routes
                    // stay in place because they do not depend on the tunnel.
                    if (GetCurrentConfig().SplitTunnelingEnabled && !GetCurrentConfig().SplitTunnelingExclusionMode)
                    {
                        Log.Info($"Stopping split-tunneling because of {newState} state and exclusionMode={GetCurrentConfig().SplitTunnelingExclusionMode}");
                        if (networkLock != null)
                        {
                            await networkLock.StopSplitTunnelingAsync();
                        }
                    }
                    break;

                case DorlaTor.Core.Vpn.VPNConnectionState.Connected:
                    if (GetCurrentConfig().SplitTunnelingEnabled && !GetCurrentConfig().SplitTunnelingExclusionMode)
                    {
                        Log.Info($"Starting split-tunneling because of {newState} state and exclusionMode={GetCurrentConfig().SplitTunnelingExclusionMode}");
                        // Takes the first gateway address that is neither Any nor None, falling
                        // back to Any and logging a warning, because inclusion routes need the
                        // tunnel's next hop.
                        var gatewayIp = GetGatewayAddresses().FirstOrDefault(ip => !DorlaTor.Core.Extensions.EnumExtensions.IsAnyOf(ip, System.Net.IPAddress.Any, System.Net.IPAddress.None), System.Net.IPAddress.Any);
                        if (Equals(gatewayIp, System.Net.IPAddress.Any))
                        {
                            Log.Warn($"ST: VPN gateway IP address is equal to {System.Net.IPAddress.Any}. SplitTunneling may malfunction.");
                        }
                        eventReporter.ReportEvent(DorlaTor.Core.EventReporters.ReportingEventV2.BuildNetworkSplitIncludeStartEvent(System.DateTime.UtcNow));
                        if (await ApplySplitTunnelRoutes(GetCurrentConfig(), gatewayIp, GetVpnAdapter()?.Ipv4Index ?? -1))
                        {
                            eventReporter.ReportEvent(DorlaTor.Core.EventReporters.ReportingEventV2.BuildNetworkSplitIncludeEndEvent(System.DateTime.UtcNow));
                        }
                        else
                        {
                            eventReporter.ReportEvent(DorlaTor.Core.EventReporters.ReportingEventV2.BuildNetworkSplitIncludeFailedEvent(System.DateTime.UtcNow, DorlaTor.Core.EventReporters.ErrorExtractor.Get(DorlaTor.Core.EventReporters.ConnectionError.SplitTunnelingFailed)));
                        }
                    }

                    // Cancels any earlier category task before starting a new one. The 5-minute
                    // timeout bounds the wait for identification, and the token source is stored
                    // so DisconnectVpn can cancel it.
                    splitTunnelCts?.Cancel();
                    var cts = new System.Threading.CancellationTokenSource(System.TimeSpan.FromMinutes(5L));
                    System.Threading.Tasks.Task.Run(() => SetNetworkCategoryAsync(cts), cts.Token);
                    splitTunnelCts = cts;
                    networkChecker.LogNetworkState(true, null);
                    break;
            }
        }
        public string[] GetSavedDnsSuffixes() { return savedDnsSuffixes; }
        private void SetSavedDnsSuffixes(string[] value) { savedDnsSuffixes = value; }
        /// <summary>
        /// Connected work is skipped when a disconnect was requested during the attempt.
        /// Disconnected work restores metrics and the saved DNS suffix order and clears the
        /// restricted flag. The firewall group is removed on both Disconnecting and Disconnected.
        /// </summary>
        internal void HandleStateChanged(DorlaTor.Core.Vpn.VPNConnectionState state)
        {
            Log.Trace(GetCurrentConfig().DisplayName + " state changed: " + state.ToString());
            if (state == DorlaTor.Core.Vpn.VPNConnectionState.Connected)
            {
                if (IsDisconnectRequested())
                {
                    Log.Info($"|{GetCurrentConfig().NetworkId} ({GetCurrentConfig().DisplayName}) - skipping Connected state handling since the connection attempt has been canceled via Disconnect");
                }
                else
                {
                    // Flushes the resolver cache so names resolved before the tunnel came up are
                    // looked up again through it.
                    DnsCache.DnsResolverCacheFlusher.Flush();
                    CheckAndFixMetrics();
                    // When WireGuard is both the active protocol and the fallback protocol, the
                    // connection is marked restricted.
                    if (GetProtocolType() == DorlaTor.Core.Ipc.Model.ProtocolType.WireGuard && stateMachine?.GetFallbackProtocol() == DorlaTor.Core.Ipc.Model.ProtocolType.WireGuard)
                    {
                        isRestricted = true;
                    }
                    if (userProfileManager?.GetCurrentUserProfile().DnsLeakFix?.Value == true)
                    {
                        // The regional suffixes take precedence. The custom list is used only when
                        // custom DNS is on and the list is not empty. A reconnect reaches Connected
                        // again before Disconnected; the order saved first is kept for the restore.
                        if (GetCurrentConfig().CustomDnsSuffixesRegional?.Length > 0)
                        {
                            // The order in place before the rewrite is saved only if nothing is
                            // saved yet.
                            var previousOrder = ApplyDnsSuffixes(GetCurrentConfig().CustomDnsSuffixesRegional);
                            SetSavedDnsSuffixes(GetSavedDnsSuffixes() ?? previousOrder);
                        }
                        else if (GetCurrentConfig().CustomDnsEnabled && GetCurrentConfig().CustomDnsSuffixes.Length != 0)
                        {
                            var previousOrder = ApplyDnsSuffixes(GetCurrentConfig().CustomDnsSuffixes);
                            SetSavedDnsSuffixes(GetSavedDnsSuffixes() ?? previousOrder);
                        }
                    }
                }
            }

            if (state == DorlaTor.Core.Vpn.VPNConnectionState.Disconnected)
            {
                RestoreMetrics();
                if (GetSavedDnsSuffixes() != null)
                {
                    networkInterfaceHelper.SetDnsSuffixSearchOrder(GetSavedDnsSuffixes());
                    SetSavedDnsSuffixes(null);
                }
                isRestricted = false;
            }
            if (DorlaTor.Core.Extensions.EnumExtensions.IsAnyOf(state, DorlaTor.Core.Vpn.VPNConnectionState.Disconnecting, DorlaTor.Core.Vpn.VPNConnectionState.Disconnected))
            {
                Netfilter.Firewall.NetfilterRuleManager.RemoveRulesByGroup("P81NetworkResolution");
            }
        }

        /// <summary>
        /// Clears the gateway DNS and override even when no service is cached. A cached service has
        /// its pending open cancelled and this instance's handlers detached before it is closed, so
        /// a late open or close callback does not reach this instance.
        /// </summary>
        internal void CleanupSdpService(TConfig config)
        {
            var (service, connectionState) = DorlaTor.Core.Sdp.SdpServicesCache.GetServiceOrDefault(config.NetworkId, GetServiceName());
            DorlaTor.Core.Sdp.Services.Patterns.AService sdpService = service;

            SetGatewayDns(null);
            SetGatewayOverride(null);

            if (sdpService != null)
            {
                Log.Trace(config.DisplayName + " sdpSvc cleanup.");
                sdpService.CancelOpening();
                sdpService.Opened -= this.OnSdpServiceOpened2;
                sdpService.ClosedBySdpc -= this.OnSdpServiceClosed;
                sdpService.Close(connectionState.ServiceConnection, false);
            }
            else
            {
                Log.Trace(config.DisplayName + " sdpSvc cleanup skipped (either this is new connection instance, or cleanup was already performed)");
            }
        }

        /// <summary>
        /// Refreshes split-tunnel routes for a registered network while connected. It returns false
        /// when not connected, when the id is unknown, when split tunneling is off, or on any
        /// exception. The config becomes current only when the manager reports success.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> CheckPermissionAsync(string networkId)
        {
            if (GetStatusSink()?.CurrentConnectionState != DorlaTor.Core.Vpn.VPNConnectionState.Connected)
            {
                Log.Info($"RefreshSplitTunnelingAsync: VPN not connected, skipping refresh for {networkId}");
                return false;
            }

            try
            {
                TConfig config;
                lock (connections)
                {
                    if (!connections.TryGetValue(networkId, out config))
                    {
                        Log.Warn($"RefreshSplitTunnelingAsync: no config found for networkId={networkId}");
                        return false;
                    }
                }

                if (!config.SplitTunnelingEnabled)
                {
                    Log.Info($"RefreshSplitTunnelingAsync: split tunneling not enabled for {networkId}, skipping.");
                    return false;
                }

                // Re-run the routing/policy update for exclusion mode
                if (config.SplitTunnelingExclusionMode)
                {
                    Log.Info($"RefreshSplitTunnelingAsync: exclusion mode refresh for {networkId}");
                    bool result = await ApplySplitTunnelRoutes(config, System.Net.IPAddress.None, -1);
                    if (result)
                    {
                        SetCurrentConfig(config);
                    }
                    return result;
                }

                // Same gateway choice as the Connected handler: the first address that is neither
                // Any nor None, else Any with a warning.
                var gatewayIp = GetGatewayAddresses().FirstOrDefault(ip => !DorlaTor.Core.Extensions.EnumExtensions.IsAnyOf(ip, System.Net.IPAddress.Any, System.Net.IPAddress.None), System.Net.IPAddress.Any);
                if (Equals(gatewayIp, System.Net.IPAddress.Any))
                {
                    Log.Warn($"RefreshSplitTunnelingAsync: VPN gateway IP is {System.Net.IPAddress.Any} for {networkId}. Split tunneling may malfunction.");
                }
                int ifIndex = GetVpnAdapter()?.Ipv4Index ?? -1;

                Log.Info($"RefreshSplitTunnelingAsync: inclusion mode refresh for {networkId}, gatewayIp={gatewayIp}, ifIndex={ifIndex}");
                bool resultInclusion = await ApplySplitTunnelRoutes(config, gatewayIp, ifIndex);
                if (resultInclusion)
                {
                    SetCurrentConfig(config);
                }
                return resultInclusion;
            }
            catch (System.Exception ex)
            {
                Log.Error(ex, $"RefreshSplitTunnelingAsync: unexpected error refreshing split tunneling for {networkId}");
                return false;
            }
        }


        /// <summary>
        /// Only removes the network's registered config under the lock; an unknown id is ignored,
        /// and the task is already complete.
        /// </summary>
        public System.Threading.Tasks.ValueTask ValidateHostAsync(string networkId)
        {
            lock (connections)
            {
                connections.Remove(networkId, out _);
            }
            return System.Threading.Tasks.ValueTask.CompletedTask;
        }

        public System.Threading.Tasks.Task<bool> HasConnectionAsync(string networkId)
        {
            lock (connections)
            {
                // The result is read under the lock and wrapped in a completed task.
                return System.Threading.Tasks.Task.FromResult(connections.ContainsKey(networkId));
            }
        }

        /// <summary>
        /// Returns null for a null id; for any other id it builds the info even if that id is not
        /// registered, using the current state and duration.
        /// </summary>
        public DorlaTor.Core.Ipc.Service.VpnConnectionInfo FindConnectionInfo(string networkId)
        {
            lock (connections)
            {
                if (networkId != null)
                {
                    return new DorlaTor.Core.Ipc.Service.VpnConnectionInfo
                    {
                        NetworkId = networkId,
                        ConnectionState = GetStatusSink().CurrentConnectionState,
                        Duration = GetConnectionDuration(),
                        PrivateIp = (GetClientAddress() ?? GetVpnAdapter()?.GetIpv4Address())?.ToString(),
                        IsUserTriggered = GetUserTriggered(),
                        IsPublicNetwork = IsLoggedIn(),
                        InitiatedFromTrustedNetwork = GetInitiatedFromTrustedNetwork(),
                    };
                }
                return null;
            }
        }

        public bool IsLoggedIn() { return isRestricted; }

        /// <summary>
        /// On finalization, asks the manager, if set, to finalize split tunneling.
        /// </summary>
        ~VpnConnectionBase()
        {
            networkLock?.FinalizeSplitTunneling();
        }

        /// <summary>
        /// The cast throws InvalidCastException when the config is not this connection's TConfig;
        /// the ApplyResult from RegisterConnection is discarded.
        /// </summary>
        public void ApplyConfig(DorlaTor.Core.Vpn.VPNConfigBase config)
        {
            RegisterConnection((TConfig)config);
        }

        /// <summary>
        /// True only for inclusion mode with split tunneling on and a non-empty FQDN list.
        /// </summary>
        public bool HasSplitTunnelFqdns()
        {
            return GetCurrentConfig().SplitTunnelingFQDNs?.Any() == true && GetCurrentConfig().SplitTunnelingEnabled && !GetCurrentConfig().SplitTunnelingExclusionMode;
        }

        /// <summary>
        /// True only for inclusion mode with split tunneling on and a non-empty updatable-object
        /// list; a null list returns false early.
        /// </summary>
        public bool HasSplitTunnelUpdatableObjects()
        {
            if (GetCurrentConfig().SplitTunnelingUpdatableObjects == null)
            {
                return false;
            }
            return GetCurrentConfig().SplitTunnelingUpdatableObjects.Any() && GetCurrentConfig().SplitTunnelingEnabled && !GetCurrentConfig().SplitTunnelingExclusionMode;
        }

        public (System.Net.IPAddress subnet, System.Net.IPAddress netmask) ParseSubnetAndNetmask(string cidr)
        {
            try
            {
                System.Net.IPAddress subnet = System.Net.IPAddress.Parse(cidr.Split('/')[0]);
                int prefixLength = int.Parse(cidr.Split('/')[1]);
                System.Net.IPAddress netmask = networkInterfaceHelper.NetmaskValueToIPAddress(prefixLength);
                return (subnet: subnet, netmask: netmask);
            }
            catch (System.Exception ex)
            {
                Log.Error(ex, "Error in GetSubnetAndNetmask : " + ex.Message);
                return (subnet: null, netmask: null);
            }
        }

        public void SetConnectedAt(System.DateTime value)
        {
            connectedAt = value;
        }

        /// <summary>
        /// Measures from connectedAt in any state except Disconnected, so it also counts while
        /// connecting or reconnecting; Disconnected gives zero.
        /// </summary>
        public System.TimeSpan GetConnectionDuration()
        {
            if (GetStatusSink().CurrentConnectionState != DorlaTor.Core.Vpn.VPNConnectionState.Disconnected)
            {
                return System.DateTime.Now.Subtract(connectedAt);
            }
            return System.TimeSpan.Zero;
        }

        /// <summary>
        /// Pairs an interface name with the metric it had before CheckAndFixMetrics raised it, so
        /// RestoreMetrics can set it back.
        /// </summary>
        internal struct MetricOverride
        {
            public string InterfaceName;
            public uint Metric;
        }
    }
}
