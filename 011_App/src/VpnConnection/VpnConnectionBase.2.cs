/*
 * Manages one VPN connection type on top of a table of network configurations keyed by network id,
 * and runs the shared work around a protocol-specific connect and disconnect that derived classes
 * supply. ConnectAsync selects a stored config as the current one and calls OnConnecting, then
 * ConnectProtocolAsync. WaitForSdpService lets derived classes open the SDP service; its Opened
 * callback fills in the gateway IP, credentials and DNS firewall rules before the open wait
 * completes. Every state change goes through OnStateChanged, which adjusts IPv6, routes and
 * latency monitoring, then calls HandleStateChangedAsync and HandleStateChanged before raising the
 * subscribed handlers. A static semaphore stops two SDP service opens from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using FirewallModel;
using m647Ne5NNB5oKVrp1TK;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Sdp.Models;
using DorlaTor.Core.Sdp.Services.Patterns;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Service.NetworkFiltering;
using SecureWebGateway;
using static SRne9KWdKTBdy0qPd5U.NetworkListInterop;
using NLog;
using ProtocolType = DorlaTor.Core.Ipc.Model.ProtocolType;


namespace VpnConnection;

/// <summary>
/// Derived classes supply the protocol connect and disconnect, the SDP service factory and key, and
/// the VPN network interface. This class keeps the config table, the per-connection network state
/// and the state-change pipeline.
/// </summary>
public abstract class VpnConnectionBase<TConfig> : VpnConnectionComponent, IVpnConnection
    where TConfig : VPNConfigBase
{
    /// <summary>
    /// Queried once per ConnectAsync to record whether the attempt began on a trusted network.
    /// </summary>
    private TrustedNetworkDetector trustedNetworkDetector;
    private readonly FeatureFlagsProvider featureFlagsProvider;
    private RouteTableManager routeTableManager;
    /// <summary>
    /// On every Connected, the previous source is cancelled and replaced with one that times out
    /// after 5 minutes. DisconnectVpn also cancels it, which stops a pending network-category wait.
    /// </summary>
    private CancellationTokenSource privateCategoryCts;
    /// <summary>
    /// Count of 1, so only one OpenSdpServiceAsync can run at a time. Because the field is static
    /// in a generic class, one semaphore exists for each closed TConfig type and is shared by all
    /// instances of that type.
    /// </summary>
    private static readonly SemaphoreSlim SdpOpenLock = new(1);
    /// <summary>
    /// A new source is created on each Connected and cancelled on Disconnected; MonitorLatency
    /// loops until it is cancelled.
    /// </summary>
    private CancellationTokenSource latencyCts;

    /// <summary>
    /// Replaced on Connected with the VPN interface's IPv4 gateways; empty until then.
    /// </summary>
    private List<IPAddress> gatewayAddresses = new();
    /// <summary>
    /// Read and written only through GetGatewayIp and SetGatewayIp, which fence the access.
    /// </summary>
    private string gatewayIp;
    private TConfig currentConfig;
    /// <summary>
    /// Held as a long so Interlocked can read and swap it atomically; 1 means canceled and 0 means
    /// not canceled.
    /// </summary>
    private long canceled;
    private ConnectionManager connectionManager;
    private Action<GatewayChangedEventArgs> gatewayChangedCallback;
    private string gatewayRegion;
    private string gatewayPublicIp;
    /// <summary>
    /// Holds the exclusion-mode split-tunneling start launched by OnConnecting;
    /// WaitForSdpChannelAsync awaits it and sets it back to null.
    /// </summary>
    private Task routingUpdateTask;
    private bool splitTunnelActive;
    private bool isUserTriggered = false;
    private bool initiatedFromTrustedNetwork;
    /// <summary>
    /// A fresh instance is created for each OpenSdpServiceAsync. OnSdpServiceOpened2 completes it
    /// and CancelSdpOpenWait cancels it.
    /// </summary>
    private TaskCompletionSource sdpOpenedCompletion;
    private bool isSdpOpen;
    private EventHandler<ConnectionStateChangedEventArgs>? stateChanged;
    /// <summary>
    /// The system suffix order from before the first change in a session; null means there is
    /// nothing to restore on Disconnected.
    /// </summary>
    private string[] savedDnsSuffixSearchOrder;
    private NetworkInterface vpnInterface;
    private ISdpChannel<SdpChannelState> sdpChannel;

    /// <summary>
    /// Keyed by NetworkId. Every read and write in this class happens under lock(connections).
    /// </summary>
    protected readonly Dictionary<string, TConfig> connections;
    /// <summary>
    /// Disables IPv6 on the physical adapter when split tunneling is off; RestoreIpv6 runs on
    /// Disconnected.
    /// </summary>
    protected readonly Ipv6Manager networkFilter;
    /// <summary>
    /// A separate instance that disables IPv6 on the VPN interface once it is Connected.
    /// </summary>
    protected readonly Ipv6Manager ipv6Disabler;
    protected readonly DnsResolutionManager dnsManager;
    protected abstract string GetSdpServiceKey();
    protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    protected ServiceOpener serviceOpener;
    protected readonly IpRouteManager networkRouter;
    protected ClientHost eventReporter;
    protected SwgManager sdpSession;

    /// <summary>
    /// Set on each Connected; GetDuration measures from it.
    /// </summary>
    protected DateTime connectedAt;

    public abstract ProtocolType GetProtocolType();

    public abstract ConnectionUpdateResult UpdateConnectionFromLocation(Location location);

    public abstract Task<ConnectionErrorType> ConnectProtocolAsync();

    public abstract Task DisconnectProtocolAsync(string? reason = null);

    public abstract AService CreateSdpService();

    public abstract NetworkInterface GetVpnNetworkInterface();

    /// <summary>
    /// Satisfies the interface with the typed current config, which may be null before the first
    /// ConnectAsync.
    /// </summary>
    VPNConfigBase IVpnConnection.GetCurrentConfig()
    {
        return (VPNConfigBase)GetCurrentConfig();
    }

    protected NetworkInterface GetVpnInterface()
    {
        return vpnInterface;
    }

    protected void SetVpnInterface(NetworkInterface value)
    {
        vpnInterface = value;
    }

    protected ISdpChannel<SdpChannelState> GetSdpChannel()
    {
        return sdpChannel;
    }

    protected void SetSdpChannel(ISdpChannel<SdpChannelState> value)
    {
        sdpChannel = value;
    }

    public TConfig GetCurrentConfig()
    {
        return currentConfig;
    }

    private void SetCurrentConfig(TConfig value)
    {
        currentConfig = value;
    }

    public ConnectionManager GetConnectionManager()
    {
        return connectionManager;
    }

    public void SetConnectionManager(ConnectionManager value)
    {
        connectionManager = value;
    }

    public Action<GatewayChangedEventArgs> GetGatewayChangedCallback()
    {
        return gatewayChangedCallback;
    }

    public void SetGatewayChangedCallback(Action<GatewayChangedEventArgs> value)
    {
        gatewayChangedCallback = value;
    }

    public string GetGatewayRegion()
    {
        return gatewayRegion;
    }

    public void SetGatewayRegion(string value)
    {
        gatewayRegion = value;
    }

    public string GetGatewayPublicIp()
    {
        return gatewayPublicIp;
    }

    public void SetGatewayPublicIp(string value)
    {
        gatewayPublicIp = value;
    }

    public Task GetRoutingUpdateTask()
    {
        return routingUpdateTask;
    }

    public void SetRoutingUpdateTask(Task value)
    {
        routingUpdateTask = value;
    }

    public bool GetSplitTunnelActive()
    {
        return splitTunnelActive;
    }

    public void SetSplitTunnelActive(bool value)
    {
        splitTunnelActive = value;
    }

    public bool GetIsUserTriggered()
    {
        return isUserTriggered;
    }

    public void SetIsUserTriggered(bool value)
    {
        isUserTriggered = value;
    }

    public bool GetInitiatedFromTrustedNetwork()
    {
        return initiatedFromTrustedNetwork;
    }

    public void SetInitiatedFromTrustedNetwork(bool value)
    {
        initiatedFromTrustedNetwork = value;
    }

    /// <summary>
    /// Full fences around the read and the write make a gateway IP set on the thread that raises
    /// the SDP Opened event visible to other threads, such as the latency monitor.
    /// </summary>
    public virtual string GetGatewayIp()
    {
        Thread.MemoryBarrier();
        string result = gatewayIp;
        Thread.MemoryBarrier();
        return result;
    }

    public virtual void SetGatewayIp(string value)
    {
        Thread.MemoryBarrier();
        gatewayIp = value;
        Thread.MemoryBarrier();
    }

    public bool GetIsSdpOpen()
    {
        return isSdpOpen;
    }

    public void SetIsSdpOpen(bool value)
    {
        isSdpOpen = value;
    }

    /// <summary>
    /// True only when custom DNS is enabled and the server array is non-null and non-empty. For
    /// example, enabled with an empty array returns false.
    /// </summary>
    public bool HasCustomDnsServers()
    {
        if (((VPNConfigBase)GetCurrentConfig()).CustomDnsEnabled)
        {
            string[] customDns = ((VPNConfigBase)GetCurrentConfig()).CustomDns;
            if (customDns == null)
            {
                return false;
            }
            return customDns.Length != 0;
        }
        return false;
    }

    public string[] GetCustomDnsSuffixes()
    {
        return ((VPNConfigBase)GetCurrentConfig()).CustomDnsSuffixes;
    }

    public bool IsPublicNetwork()
    {
        return ((VPNConfigBase)GetCurrentConfig()).IsPublicNetwork;
    }

    public List<IPAddress> GetGatewayAddresses()
    {
        return gatewayAddresses;
    }

    /// <summary>
    /// Interlocked.Read keeps the 64-bit read atomic, even on 32-bit processes.
    /// </summary>
    public bool IsCanceled()
    {
        return Interlocked.Read(ref canceled) == 1L;
    }

    /// <summary>
    /// true stores 1 and false stores 0. ConnectAsync resets the flag to false at the start of each
    /// attempt.
    /// </summary>
    public void SetCanceled(bool value)
    {
        Interlocked.Exchange(ref canceled, value ? 1 : 0);
    }

    /// <summary>
    /// Gets the cached service for this network and service key, passing CreateSdpService as the
    /// factory. The returned state is then recorded as the network's opening service, which
    /// ClearOpeningService removes if the open does not succeed.
    /// </summary>
    protected virtual IAService GetSdpService()
    {
        (AService, ServiceConnectionState) sdpServiceInfo = SdpServicesCache.GetOrAddSdpService(((VPNConfigBase)GetCurrentConfig()).NetworkId, CreateSdpService, GetSdpServiceKey());
        SdpServicesCache.SetOpeningService(((VPNConfigBase)GetCurrentConfig()).NetworkId, sdpServiceInfo.Item2);
        return sdpServiceInfo.Item1;
    }

    /// <summary>
    /// Adds a handler without a lock. Each pass combines the handler with a snapshot of the field
    /// and swaps the result in only if the field still equals that snapshot. If another thread
    /// changed it in between, the loop retries with the new value, so no concurrent subscription is
    /// lost.
    /// </summary>
    public void AddStateChangedHandler(EventHandler<ConnectionStateChangedEventArgs> value)
    {
        EventHandler<ConnectionStateChangedEventArgs> eventHandler = stateChanged;
        EventHandler<ConnectionStateChangedEventArgs> eventHandler2;
        do
        {
            eventHandler2 = eventHandler;
            EventHandler<ConnectionStateChangedEventArgs> value2 = (EventHandler<ConnectionStateChangedEventArgs>)Delegate.Combine(eventHandler2, value);
            eventHandler = Interlocked.CompareExchange(ref stateChanged, value2, eventHandler2);
        }
        while (eventHandler != eventHandler2);
    }

    /// <summary>
    /// Same compare-and-swap retry as AddStateChangedHandler. Removing a handler that is not
    /// subscribed leaves the invocation list unchanged.
    /// </summary>
    public void RemoveStateChangedHandler(EventHandler<ConnectionStateChangedEventArgs> value)
    {
        EventHandler<ConnectionStateChangedEventArgs> eventHandler = stateChanged;
        EventHandler<ConnectionStateChangedEventArgs> eventHandler2;
        do
        {
            eventHandler2 = eventHandler;
            EventHandler<ConnectionStateChangedEventArgs> value2 = (EventHandler<ConnectionStateChangedEventArgs>)Delegate.Remove(eventHandler2, value);
            eventHandler = Interlocked.CompareExchange(ref stateChanged, value2, eventHandler2);
        }
        while (eventHandler != eventHandler2);
    }

    /// <summary>
    /// Route, IPv6 and DNS managers are created per instance. The SWG session, route manager,
    /// trusted-network detector, channel, client host and feature flags are injected and shared
    /// with the caller.
    /// </summary>
    public VpnConnectionBase(SwgManager swgManager, IpRouteManager routeManager, TrustedNetworkDetector trustedNetworks, ISdpChannel<SdpChannelState> channel, ClientHost clientHost, FeatureFlagsProvider featureFlags)
    {
        routeTableManager = new RouteTableManager();
        privateCategoryCts = new CancellationTokenSource();
        gatewayAddresses = new List<IPAddress>();
        connections = new Dictionary<string, TConfig>();
        networkFilter = new Ipv6Manager();
        ipv6Disabler = new Ipv6Manager();
        dnsManager = new DnsResolutionManager();
        SetSdpChannel(channel);
        eventReporter = clientHost;
        sdpSession = swgManager;
        networkRouter = routeManager;
        trustedNetworkDetector = trustedNetworks;
        featureFlagsProvider = featureFlags;
    }

    /// <summary>
    /// Runs on Connecting. If no adapter comes up within WaitForDefaultAdapter's 30 seconds, it
    /// returns without touching IPv6 or DNS. Errors from the adapter changes are logged and not
    /// rethrown, so connecting continues.
    /// </summary>
    private void InitializeNetwork()
    {
        NetworkInterface localNetworkAdapter = WaitForDefaultAdapter();
        if (localNetworkAdapter == null)
        {
            Logger.Warn("Failed waiting for default interface to startup");
            return;
        }

        try
        {
            // IPv6 is disabled on the physical adapter only without split tunneling; with split
            // tunneling, traffic still leaves through that adapter.
            if (!((VPNConfigBase)GetCurrentConfig()).SplitTunnelingEnabled)
            {
                networkFilter.DisableIpv6(localNetworkAdapter);
            }

            dnsManager.ConfigureAdapter(localNetworkAdapter);
        }
        catch (Exception exception)
        {
            Logger.Error(exception, "Error in OnInitalizing()");
        }
    }

    /// <summary>
    /// Returns false without acting when there is no SWG session. A null VPN gateway becomes
    /// IPAddress.None, and an interface index of -1 means the VPN interface is not yet known, which
    /// is the case for the exclusion-mode start from OnConnecting. Null destination or FQDN lists
    /// are sent as empty arrays.
    /// </summary>
    private async Task<bool> StartSplitTunnelingAsync(VPNConfigBase cfg, IPAddress vpnGatewayAddress = default(IPAddress), int vpnInterfaceIndex = -1)
    {
        if (sdpSession == null)
        {
            return false;
        }

        IPAddress physicalGatewayAddress = networkRouter.GetDefaultGateway();
        IPAddress gatewayAddress = vpnGatewayAddress ?? IPAddress.None;
        int physicalInterfaceIndex = networkRouter.GetDefaultInterfaceIndex();
        int interfaceIndex = vpnInterfaceIndex;
        SplitTunnelingSettings settings = new SplitTunnelingSettings
        {
            Options = new SplitTunnelingOptions
            {
                Enabled = cfg.SplitTunnelingEnabled,
                Rules = new SplitTunnelingRules
                {
                    Destinations = cfg.SplitTunnelingDestinations ?? new string[0],
                    Fqdns = cfg.SplitTunnelingFQDNs ?? new string[0],
                    ExclusionMode = cfg.SplitTunnelingExclusionMode
                }
            }
        };
        return await sdpSession.StartSplitTunnelingAsync(physicalGatewayAddress, gatewayAddress, physicalInterfaceIndex, interfaceIndex, settings);
    }

    /// <summary>
    /// Asks the route manager to refresh its view of the network and logs whether it reported an
    /// update. It has no await, so it completes before OnConnecting continues.
    /// </summary>
    private async void UpdateNetwork()
    {
        if (networkRouter != null)
        {
            bool updated = networkRouter.UpdateNetwork();
            Logger.Info($"ipRouteManagerService.UpdateNetwork() --> {updated}");
        }
        else
        {
            Logger.Error("ipRouteManagerService is null, cannot update network");
        }
    }

    /// <summary>
    /// A new network id is stored and returns NewConnection. For an existing id, the stored config
    /// is replaced only when Equals reports a difference.
    /// </summary>
    protected ConnectionUpdateResult AddOrUpdateConnection(TConfig config)
    {
        lock (connections)
        {
            if (connections.TryGetValue(config.NetworkId, out TConfig value))
            {
                Logger.Trace("Updating connection: " + value.DisplayName);
                // The comparison uses the config type's Equals, so what counts as a change depends
                // on how TConfig defines equality.
                bool flag = !value.Equals(config);
                if (flag)
                {
                    Logger.Trace("Connection changing, performing an update: " + value.DisplayName);
                    connections[config.NetworkId] = (TConfig)config;
                }

                // IpRenewed is returned only when the changed config belongs to the network
                // currently in use; a changed config for another network is stored silently and
                // returns NoActionRequired.
                return (GetCurrentConfig()?.NetworkId == config.NetworkId && flag)
                    ? ConnectionUpdateResult.IpRenewed
                    : ConnectionUpdateResult.NoActionRequired;
            }

            Logger.Trace("Adding new connection: " + config.NetworkId);
            connections[config.NetworkId] = (TConfig)config;
            return ConnectionUpdateResult.NewConnection;
        }
    }

    /// <summary>
    /// Always adds a port-53 rule limited to IPv6. When the gateway text parses as an IP address,
    /// it also adds a rule tying the config's DomainName to that address and an address rule for
    /// the gateway. All rules share one tag, which HandleStateChanged uses to remove them on Failed
    /// or Disconnected.
    /// </summary>
    protected virtual void ApplyNetworkResolution(TConfig config, string gatewayIpText)
    {
        FirewallRule item = FirewallController.CreatePortRule(null, 53, "P81NetworkResolution");
        item.SetAddressFamily(NfAddressFamily.InterNetworkV6);
        var list = new List<FirewallRuleBase>
        {
            item
        };

        // A null, empty or unparsable gateway IP, for example when the Opened state had no
        // address, yields only the IPv6 port rule.
        if (!string.IsNullOrEmpty(gatewayIpText) && IPAddress.TryParse(gatewayIpText, out var gatewayAddress))
        {
            list.Add(FirewallController.CreateDomainRule(((VPNConfigBase)config).DomainName, gatewayAddress, "P81NetworkResolution"));
            list.Add(FirewallController.CreateAddressRule(gatewayAddress, 0, "P81NetworkResolution", null));
        }

        FirewallController.ApplyRules(list, true);
    }

    /// <summary>
    /// Exclusion-mode split tunneling starts here on the thread pool, before the VPN gateway is
    /// known. Inclusion mode waits for Connected in HandleStateChangedAsync. The task is kept so
    /// WaitForSdpChannelAsync can wait for it.
    /// </summary>
    protected virtual void OnConnecting()
    {
        UpdateNetwork();
        if (((VPNConfigBase)GetCurrentConfig()).SplitTunnelingEnabled && ((VPNConfigBase)GetCurrentConfig()).SplitTunnelingExclusionMode)
        {
            SetRoutingUpdateTask(Task.Run(StartSplitTunnelingOnConnectingAsync));
        }
    }

    protected virtual void OnDisconnecting()
    {
    }

    /// <summary>
    /// Returns false without touching routes when the subnet text cannot be parsed, because
    /// ParseSubnetAndNetmask then returns two nulls.
    /// </summary>
    protected bool AddRouteForSubnet(string subnetText, int? index = null)
    {
        bool result = false;
        StatusTracker statusTracker = new StatusTracker();
        var (subnet, netmask) = ParseSubnetAndNetmask(subnetText);
        if (subnet != null && netmask != null)
        {
            result = statusTracker.AddRoute(subnet, netmask, index);
        }

        return result;
    }

    /// <summary>
    /// Polls the default adapter until it reports Up or 30 seconds pass, and returns the last
    /// adapter seen when the condition holds, or null on timeout.
    /// </summary>
    protected virtual NetworkInterface WaitForDefaultAdapter()
    {
        NetworkInterface? defaultAdapter = null;
        const int timeout = 30;
        if (SpinWait.SpinUntil(() =>
        {
            defaultAdapter = NetworkInterfaceHelper.GetDefaultNetworkAdapter();
            // A missing adapter counts as Down, so the polling continues instead of throwing.
            return (defaultAdapter?.OperationalStatus ?? OperationalStatus.Down) == OperationalStatus.Up;
        }, TimeSpan.FromSeconds(timeout)))
        {
            return defaultAdapter;
        }

        return null;
    }

    /// <summary>
    /// Cleans up the cached SDP service on a worker thread and then reports a connect_failure event
    /// that carries the error type's name.
    /// </summary>
    protected async Task HandleConnectionErrorAsync(ConnectionErrorType errorType)
    {
        // The config is captured before the hop to the thread pool, so cleanup targets the network
        // that failed even if the current config changes meanwhile.
        TConfig currentConfig = GetCurrentConfig();

        await Task.Run(() =>
        {
            try
            {
                CleanupSdpService(currentConfig);
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Unexpected exception in OnConnectionError");
            }
        });

        // Cleanup exceptions were already logged inside the task, so the failure event is still
        // reported after a failed cleanup.
        eventReporter.ReportEvent(ReportingEvent.BuildNetworkEvent("network|connect_failure", ((VPNConfigBase)GetCurrentConfig()).NetworkId, ((VPNConfigBase)GetCurrentConfig()).NetworkName, ((VPNConfigBase)GetCurrentConfig()).Protocol, null).WithErrorAndCallStack(errorType.ToString(), "OnConnectionError", Environment.StackTrace, "Vpn connection error"));
    }

    /// <summary>
    /// Performs this class's per-state work first, then HandleStateChangedAsync, then
    /// HandleStateChanged, and only then the subscribed handlers.
    /// </summary>
    protected virtual void OnStateChanged(VPNConnectionState newState)
    {
        Logger.Debug($"OnStateChanged({newState})");
        switch (newState)
        {
            case VPNConnectionState.Connecting:
                InitializeNetwork();
                break;
            case VPNConnectionState.Connected:
                // A new latency token is created for each Connected, so a later Disconnected
                // cancels only the monitor for this session.
                connectedAt = DateTime.Now;
                latencyCts = new CancellationTokenSource();
                SetVpnInterface(GetVpnNetworkInterface());
                // Gateways are read from the VPN interface right after it is looked up. With no
                // interface, the helper decides what list comes back.
                gatewayAddresses = NetworkInterfaceHelper.GetGatewayAddresses(GetVpnInterface(), AddressFamily.InterNetwork);
                if (GetVpnInterface() != null)
                {
                    Logger.Info("Disable ipv6 for vpn interface: " + GetVpnInterface().Name + ", connection: " + ((VPNConfigBase)GetCurrentConfig()).NetworkId);
                    ipv6Disabler?.DisableIpv6(GetVpnInterface());
                }
                else
                {
                    Logger.Info("Cannot disable ipv6 for vpn interface (no interface found for connection: " + ((VPNConfigBase)GetCurrentConfig()).NetworkId + ")");
                }

                // FQDN split tunneling in inclusion mode records the physical adapter in the route
                // table and routes the VPN subnet; Disconnected removes that route.
                if (ShouldUseFqdnSplitTunneling())
                {
                    UpdateRouteTableAdapterInfo();
                    AddVpnSubnetRoute();
                }

                // Monitoring starts 10 seconds after Connected. The delay is not tied to the
                // token, but MonitorLatency checks the token before its first measurement, so a
                // Disconnected within those seconds ends it at once.
                _ = Task.Delay(TimeSpan.FromSeconds(10.0)).ContinueWith(StartLatencyMonitoring);
                break;
            case VPNConnectionState.Disconnected:
                {
                    // Null-conditional because a Disconnected can arrive before any Connected has
                    // created the source.
                    latencyCts?.Cancel();
                    if (ShouldUseFqdnSplitTunneling())
                    {
                        RemoveVpnSubnetRoute();
                    }
                    break;
                }
        }

        // HandleStateChangedAsync is async void, so it runs synchronously only until its first
        // await. The rest of its split-tunneling work can finish after HandleStateChanged and the
        // subscribers have run.
        HandleStateChangedAsync(newState);
        HandleStateChanged(newState);
        // Copied to a local so a concurrent removal cannot leave the field null between the check
        // and the invoke.
        EventHandler<ConnectionStateChangedEventArgs> handler = stateChanged;
        if (handler == null)
        {
            return;
        }
        ConnectionStateChangedEventArgs eventArgs = new ConnectionStateChangedEventArgs();
        eventArgs.SetState(newState);
        handler.Invoke(this, eventArgs);
    }

    /// <summary>
    /// Does nothing when no gateway callback is set.
    /// </summary>
    protected void RaiseGatewayChanged(IPAddress gatewayAddress)
    {
        GetGatewayChangedCallback()?.Invoke(new GatewayChangedEventArgs(gatewayAddress));
    }

    /// <summary>
    /// Waits until no open is in progress and releases at once, so it never holds the lock itself.
    /// The result does not say whether the wait timed out: it is true either way and false only
    /// when an exception is caught.
    /// </summary>
    protected bool WaitForSdpOpenLock(TimeSpan timeout)
    {
        try
        {
            if (SdpOpenLock.Wait(timeout))
            {
                SdpOpenLock.Release();
            }
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed waiting for an sdp service open lock");
        }
        return false;
    }

    /// <summary>
    /// Blocks the calling thread until OpenSdpServiceAsync finishes. A duplicate open, a closed
    /// channel, a cancelled wait or any exception all produce false.
    /// </summary>
    protected bool WaitForSdpService()
    {
        bool flag;
        try
        {
            Logger.Info(((VPNConfigBase)GetCurrentConfig()).DisplayName + " waiting on SDP service " + GetHashCode());
            // If CancelSdpOpenWait cancels the wait, awaiting the completion throws a cancellation
            // exception, which the catch below turns into false.
            flag = OpenSdpServiceAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Exception while opening Sdp Service.");
            flag = false;
        }
        Logger.Info($"{((VPNConfigBase)GetCurrentConfig()).DisplayName} completed wait SDP service. Opened={flag} . {GetHashCode()}");
        return flag;
    }

    /// <summary>
    /// Waits for the exclusion-mode split-tunneling start from OnConnecting, if any, and clears it
    /// so it is awaited only once. An exception from that task propagates; otherwise the result is
    /// always true.
    /// </summary>
    protected async Task<bool> WaitForSdpChannelAsync()
    {
        if (GetRoutingUpdateTask() != null)
        {
            await GetRoutingUpdateTask();
            Logger.Info(message: "Completed routing table update.");
            SetRoutingUpdateTask(null);
        }

        return true;
    }

    /// <summary>
    /// Cancelling the completion makes an in-progress OpenSdpServiceAsync stop waiting. Its
    /// continuation also cancels the token used for the channel waits. TrySetCanceled returns false
    /// if the open already completed.
    /// </summary>
    protected void CancelSdpOpenWait()
    {
        TaskCompletionSource? obj = sdpOpenedCompletion;
        if (obj != null)
        {
            bool canceledWait = obj.TrySetCanceled();
            Logger.Info($"Cancelling SdpService open wait. Canceled={canceledWait}");
        }
    }

    /// <summary>
    /// Removes the cache's opening entry for the network only if it still refers to this service,
    /// so a newer open on the same network is left alone. Errors are logged and swallowed.
    /// </summary>
    protected virtual void ClearOpeningService(string networkId, IAService svc)
    {
        try
        {
            SdpServicesCache.ClearOpeningServiceIfMatches(networkId, (AService)(object)svc);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Unexpected exception while clearing opening service.");
        }
    }

    /// <summary>
    /// Runs when the service reports Opened. It copies the gateway IP, region and public IP from
    /// the state, sets the credentials, installs the DNS firewall rules, and only then completes
    /// the open wait, so OpenSdpServiceAsync returns after the rules are in place.
    /// </summary>
    protected virtual void OnSdpServiceOpened2(object sender, ServiceConnectionState cs)
    {
        Logger.Debug("OnSdpServiceOpened()");
        SessionSecretPair sessionSecret = GetSdpChannel().Connection.SessionSecret;
        Logger.Debug($"Connection = 0x{GetSdpChannel().Connection.GetHashCode():X8}, session secret={sessionSecret}");
        // A null state clears the gateway IP, region and public IP rather than keeping the
        // previous values.
        SetGatewayIp(cs?.IpAddress);
        // The username prefers the service connection's access key and falls back to the session
        // secret's key. The password is overwritten only when the session has a secret key.
        SetGatewayRegion(cs?.ServiceConnection?.GatewayRegion?.Name);
        SetGatewayPublicIp(cs?.ServiceConnection?.GatewayPublicIp);
        ((VPNConfigBase)GetCurrentConfig()).VpnUsername = cs?.ServiceConnection?.AccessKey ?? sessionSecret?.AccessKey;
        string? secretKey = sessionSecret?.SecretKey;
        if (secretKey != null)
        {
            ((VPNConfigBase)GetCurrentConfig()).VpnPassword = secretKey;
        }

        // Uses the gateway IP just stored, so the domain and address rules point at this session's
        // gateway.
        ApplyNetworkResolution(GetCurrentConfig(), GetGatewayIp());
        // TrySetResult has no effect if the wait was already cancelled or completed by an earlier
        // Opened.
        sdpOpenedCompletion.TrySetResult();
        Logger.Trace($"{((VPNConfigBase)GetCurrentConfig()).DisplayName} OnSdpServiceOpened ({GetGatewayIp()}, {((VPNConfigBase)GetCurrentConfig()).VpnUsername}, ***)");
    }

    /// <summary>
    /// -1 means no default adapter was found. A status refresh is triggered, and -1 is still
    /// returned.
    /// </summary>
    internal int GetPhysicalInterfaceIndex()
    {
        int num = NetworkInterfaceHelper.GetDefaultAdapterInformation().Item3;
        Logger.Info($"Physical interface index: {num}");
        if (num == -1)
        {
            StatusTracker.Refresh(true, null);
        }
        return num;
    }

    /// <summary>
    /// Returns IPAddress.None instead of null when the default adapter has no gateway, and triggers
    /// a status refresh.
    /// </summary>
    internal IPAddress GetPhysicalGatewayAddress()
    {
        var (gatewayAddress, _, _, _) = NetworkInterfaceHelper.GetDefaultAdapterInformation();
        if (gatewayAddress != null)
        {
            Logger.Info($"Physical gateway address: {gatewayAddress}");
            return gatewayAddress;
        }

        Logger.Info("Failed to retrieve physical gateway address.");
        StatusTracker.Refresh(true, null);
        return IPAddress.None;
    }

    /// <summary>
    /// Handles split tunneling, the network category and restoring the physical adapter's state for
    /// each state change.
    /// </summary>
    internal async void HandleStateChangedAsync(VPNConnectionState newState)
    {
        Logger.Info("OnConnectionStateChanged: {0} {1}", ((VPNConfigBase)GetCurrentConfig()).DisplayName, newState);
        switch (newState)
        {
            case VPNConnectionState.Connected:
                if (((VPNConfigBase)GetCurrentConfig()).SplitTunnelingEnabled && !((VPNConfigBase)GetCurrentConfig()).SplitTunnelingExclusionMode)
                {
                    Logger.Info($"Starting split-tunneling because of {newState} state and exclusionMode={((VPNConfigBase)GetCurrentConfig()).SplitTunnelingExclusionMode}");
                    IPAddress vpnGatewayAddress = GetGatewayAddresses().FirstOrDefault(address => !address.IsAnyOf(IPAddress.Any, IPAddress.None), IPAddress.Any);
                    if (vpnGatewayAddress == IPAddress.Any)
                    {
                        Logger.Warn($"ST: VPN gateway IP address is equal to {IPAddress.Any}. SplitTunneling may malfunction.");
                    }
                    // -1 is passed when the VPN interface or its IPv4 properties are unavailable.
                    int? vpnInterfaceIndex = GetVpnNetworkInterface()?.GetIPProperties()?.GetIPv4Properties()?.Index;
                    await StartSplitTunnelingAsync((VPNConfigBase)GetCurrentConfig(), vpnGatewayAddress, vpnInterfaceIndex ?? -1);
                }
                // Each Connected cancels the previous category attempt. The new source times out
                // after 5 minutes, which bounds the wait for the adapter to be identified.
                privateCategoryCts?.Cancel();
                // The task captures this local rather than the field, so it keeps its own token
                // even after the field is replaced.
                CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromMinutes(5.0));
                _ = Task.Run(() => SetPrivateNetworkCategoryAsync(cts));
                privateCategoryCts = cts;
                StatusTracker.Refresh(true, null);
                break;
            // Disconnecting stops only inclusion-mode split tunneling. Disconnected stops it in
            // either mode, then restores the physical adapter's IPv6 and DNS settings.
            case VPNConnectionState.Disconnecting:
                if (((VPNConfigBase)GetCurrentConfig()).SplitTunnelingEnabled && !((VPNConfigBase)GetCurrentConfig()).SplitTunnelingExclusionMode)
                {
                    Logger.Info($"Stopping split-tunneling because of {newState} state and exclusionMode={((VPNConfigBase)GetCurrentConfig()).SplitTunnelingExclusionMode}");
                    if (sdpSession != null)
                    {
                        await sdpSession.StopSplitTunnelingAsync();
                    }
                }
                break;
            case VPNConnectionState.Disconnected:
                if (sdpSession != null)
                {
                    await sdpSession.StopSplitTunnelingAsync();
                }
                networkFilter.RestoreIpv6();
                dnsManager.Restore();
                StatusTracker.Refresh(true, null);
                break;
        }
    }

    /// <summary>
    /// Runs after the per-state work in OnStateChanged and before the subscribers are invoked.
    /// </summary>
    internal void HandleStateChanged(VPNConnectionState state)
    {
        Logger.Trace(((VPNConfigBase)GetCurrentConfig()).DisplayName + " state changed: " + state);
        if (state == VPNConnectionState.Connected)
        {
            // A Connected that arrives after Disconnect set the cancel flag skips notification,
            // metric changes and DNS suffix changes. The Disconnected and Failed branches below
            // still run.
            if (IsCanceled())
            {
                Logger.Info($"|{((VPNConfigBase)GetCurrentConfig()).NetworkId} ({((VPNConfigBase)GetCurrentConfig()).DisplayName}) - skipping Connected state handling since the connection attempt has been canceled via Disconnect");
                return;
            }
            ConnectionNotifier.NotifyConnected();
            // Runs before the DNS suffix step so the VPN interface is preferred by metric once
            // connected.
            CheckAndFixMetrics();
            // The suffix order changes only when custom DNS is on, suffixes are present and the
            // DnsLeakFix flag is set. The previous order is saved so Disconnected can put it back;
            // a reconnect's second Connected keeps the order saved first.
            if (((VPNConfigBase)GetCurrentConfig()).CustomDnsEnabled &&
                (((VPNConfigBase)GetCurrentConfig()).CustomDnsSuffixes?.Length ?? 0) != 0 &&
                (featureFlagsProvider?.GetFeatureFlags()?.DnsLeakFix ?? false))
            {
                var previousOrder = ApplyDnsSuffixSearchOrder(((VPNConfigBase)GetCurrentConfig()).CustomDnsSuffixes);
                savedDnsSuffixSearchOrder ??= previousOrder;
            }
        }
        // Restores the saved order once and clears it, so a second Disconnected does not write it
        // again.
        if (state == VPNConnectionState.Disconnected && savedDnsSuffixSearchOrder != null)
        {
            NetworkInterfaceHelper.SetDnsSuffixSearchOrder(savedDnsSuffixSearchOrder);
            savedDnsSuffixSearchOrder = null;
        }
        // Removes every firewall rule that ApplyNetworkResolution added under its shared tag.
        if (state.IsAnyOf(VPNConnectionState.Failed, VPNConnectionState.Disconnected))
        {
            FirewallController.RemoveRules("P81NetworkResolution");
        }
    }

    /// <summary>
    /// Looks up the cached service for this network and key. When present, it stops reopening,
    /// detaches this instance's Opened and ClosedBySdpc handlers so the service no longer calls
    /// into it, and closes its connection. A missing entry is only traced.
    /// </summary>
    internal void CleanupSdpService(TConfig config)
    {
        var (service, serviceState) = SdpServicesCache.GetServiceOrDefault(((VPNConfigBase)config).NetworkId, GetSdpServiceKey());
        AService aService = service;
        if (aService != null)
        {
            Logger.Trace(((VPNConfigBase)config).DisplayName + " sdpSvc cleanup.");
            // Reopening is cancelled before the close so that the close does not trigger another
            // open.
            aService.CancelReopening();
            aService.Opened -= new EventHandler<ServiceConnectionState>(OnSdpServiceOpened2);
            aService.ClosedBySdpc -= new EventHandler<ServiceConnectionError>(OnSdpServiceClosedBySdpc);
            aService.Close(serviceState.ServiceConnection, false);
        }
        else
        {
            Logger.Trace(((VPNConfigBase)config).DisplayName + " sdpSvc cleanup skipped (either this is new connection instance, or cleanup was already performed)");
        }
    }

    /// <summary>
    /// A close initiated by the SDP controller is reported to the connection manager as an Aborted
    /// error.
    /// </summary>
    private void OnSdpServiceClosedBySdpc(object _, ServiceConnectionError __)
    {
        GetConnectionManager().OnConnectionError(ConnectionErrorType.Aborted);
    }

    /// <summary>
    /// Returns an empty array instead of null or an empty collection when the interface lists no
    /// DNS servers.
    /// </summary>
    private static IEnumerable<IPAddress> GetDnsAddresses(NetworkInterface networkInterface)
    {
        IPAddressCollection dnsAddresses = networkInterface.GetIPProperties().DnsAddresses;
        if (dnsAddresses == null || dnsAddresses.Count == 0)
        {
            Logger.Warn("No dns addresses found on NetworkInterface " + networkInterface.Description);
            return new IPAddress[0];
        }

        return dnsAddresses;
    }

    /// <summary>
    /// Clears the cancel flag, selects the stored config under the lock and runs OnConnecting and
    /// the protocol connect. An unknown network id is raised as a CannotLocateNetworkProperties
    /// exception.
    /// </summary>
    public async Task<ConnectionErrorType> ConnectAsync(string networkId, bool? userTriggered)
    {
        Logger.Trace("Connecting to: " + networkId);
        // Reset first so a cancel left over from an earlier attempt does not abort this one.
        SetCanceled(value: false);
        BasicLogger.StartFlow("VPN CONNECT");
        try
        {
            TConfig result;
            lock (connections)
            {
                if (!connections.TryGetValue(networkId, out result))
                {
                    BasicLogger.Error("VPN CONNECT", 1, "Connect request failed, reason: connection with id " + networkId + " not found", null);
                    Logger.Info("Can't connect - connection with id " + networkId + " not found");
                    throw DorlaTor.Core.InterProcCommunication.ConnectionAttemptErrorCodeExtensions.ToException(ConnectionAttemptErrorCode.CannotLocateNetworkProperties, null);
                }

                // A null userTriggered keeps the previous flag. The trusted-network state is
                // captured at the moment of connecting.
                SetCurrentConfig(result);
                if (userTriggered.HasValue)
                {
                    SetIsUserTriggered(userTriggered.Value);
                }
                SetInitiatedFromTrustedNetwork(trustedNetworkDetector.IsOnTrustedNetwork());
            }
            // A Disconnect that set the cancel flag after the reset returns Aborted before any
            // network changes.
            if (IsCanceled())
            {
                return ConnectionErrorType.Aborted;
            }
            OnConnecting();
            return await ConnectProtocolAsync();
        }
        catch (Exception ex)
        {
            // Every failure is reported as connect_failure. A ConnectionAttemptException is
            // rethrown unchanged; any other exception is logged and wrapped with the Unexpected
            // code.
            eventReporter.ReportEvent(ReportingEvent.BuildNetworkEvent("network|connect_failure", networkId, "", null, null).WithException(ex, string.Empty, "Vpn connection error"));
            if (!(ex is ConnectionAttemptException))
            {
                BasicLogger.Error("VPN CONNECT", 1, "Exception:" + ex.Message, null);
                Logger.Error(ex);
                throw DorlaTor.Core.InterProcCommunication.ConnectionAttemptErrorCodeExtensions.ToException(ConnectionAttemptErrorCode.Unexpected, ex);
            }

            throw;
        }
        finally
        {
            BasicLogger.FinishFlow("VPN CONNECT");
        }
    }

    /// <summary>
    /// Cancels the category task, runs the OnDisconnecting hook and the protocol disconnect, resets
    /// routes, reports app-initiated disconnects and cleans up the SDP service, in that order.
    /// </summary>
    public async Task DisconnectVpn(DisconnectVpnArgs args)
    {
        Logger.Trace("Disconnecting from: " + ((VPNConfigBase)GetCurrentConfig()).NetworkId);
        BasicLogger.StartFlow("VPN DISCONNECT");
        BasicLogger.Info("VPN DISCONNECT", 1, $"Disconnect from network request");
        BasicLogger.Debug("VPN DISCONNECT", $"Disconnect reason: {args.disconnectReason} (userTriggered: {args.userTriggered})");
        try
        {
            privateCategoryCts?.Cancel();
            OnDisconnecting();
            BasicLogger.Info("VPN DISCONNECT", 2, "VPN Disconnection initiated");
            BasicLogger.Debug("VPN DISCONNECT", $"Network Id: {((VPNConfigBase)GetCurrentConfig()).NetworkId}; Gateway Ip: {GetGatewayIp()}; Protocol type: {GetProtocolType()}");
            // If the protocol disconnect throws, the route reset, the event and the SDP cleanup
            // are skipped; the error is logged to the flow and rethrown.
            await DisconnectProtocolAsync(null);
            networkRouter.ResetNetwork();
            // Only disconnects not triggered by the user are reported, with the reason from the
            // args.
            if (!args.userTriggered)
            {
                eventReporter.ReportEvent(ReportingEvent.BuildNetworkEvent("network|disconnect_app_initiated", ((VPNConfigBase)GetCurrentConfig()).NetworkId, ((VPNConfigBase)GetCurrentConfig()).DisplayName, $"{GetProtocolType()}", args.disconnectReason));
            }
            // Runs after the protocol disconnect, so the service's handlers are detached only once
            // the tunnel is down.
            CleanupSdpService(GetCurrentConfig());
        }
        catch (Exception ex)
        {
            BasicLogger.Error("VPN DISCONNECT", 1, $"Disconnect request failed, reason: {ex}", null);
            throw;
        }
        finally
        {
            BasicLogger.FinishFlow("VPN DISCONNECT");
        }
    }

    /// <summary>
    /// Removing an unknown id has no effect. The method completes synchronously.
    /// </summary>
    public async ValueTask RemoveConnectionAsync(string networkId)
    {
        lock (connections)
        {
            connections.Remove(networkId, out TConfig _);
        }
    }

    /// <summary>
    /// Checks under the lock and returns an already-completed task.
    /// </summary>
    public Task<bool> ContainsConnectionAsync(string networkId)
    {
        lock (connections)
        {
            return Task.FromResult(connections.ContainsKey(networkId));
        }
    }

    /// <summary>
    /// Sets the VPN adapter's network category to Private. If the adapter is not yet identified, it
    /// waits for identification until the token is cancelled, either by its 5-minute timeout or by
    /// a later Connected or disconnect. Failures and exceptions are only logged.
    /// </summary>
    private async Task SetPrivateNetworkCategoryAsync(CancellationTokenSource cts)
    {
        NetworkInterface networkInterface = GetVpnNetworkInterface();
        if (networkInterface == null)
        {
            Logger.Warn(((VPNConfigBase)GetCurrentConfig()).DisplayName + " - Could not set network category to Private due to VPN network interface not being found.");
            return;
        }
        try
        {
            using (NetworkCategoryManager categoryManager = new NetworkCategoryManager())
            {
                bool result;
                // An already identified adapter is set at once, without waiting on the token.
                if (categoryManager.IsAdapterIdentified(networkInterface.Id))
                {
                    Logger.Info(((VPNConfigBase)GetCurrentConfig()).DisplayName + " - Adapter identified, setting network category to Private.");
                    result = categoryManager.SetNetworkCategory(NetworkCategory.Private, networkInterface.Id);
                }
                else
                {
                    Logger.Info(((VPNConfigBase)GetCurrentConfig()).DisplayName + " - Adapter not identified, waiting for identification...");
                    result = await categoryManager.WaitAndSetNetworkCategoryAsync(networkInterface, NetworkCategory.Private, cts.Token);
                }

                if (result)
                {
                    Logger.Info(((VPNConfigBase)GetCurrentConfig()).DisplayName + " - Network category was set to private successfully");
                }
                else
                {
                    Logger.Warn(((VPNConfigBase)GetCurrentConfig()).DisplayName + " - Failed to set network category to Private.");
                }
            }
        }
        catch (Exception exception)
        {
            Logger.Error(exception, ((VPNConfigBase)GetCurrentConfig()).DisplayName + " - Failed to set network category to Private");
        }
    }

    /// <summary>
    /// Sets the system DNS suffix search order to the custom suffixes, with the machine's primary
    /// DNS suffix moved to the front, and returns the previous order for later restoring.
    /// </summary>
    private static string[] ApplyDnsSuffixSearchOrder(string[] suffixes)
    {
        // Works on a copy so reordering never changes the array held by the config.
        suffixes = suffixes.ToArray();
        string primaryDnsSuffix = IPGlobalProperties.GetIPGlobalProperties().DomainName;
        // Case-insensitive match. For example, the list [a.test, corp.test] with primary suffix
        // CORP.test becomes [corp.test, a.test].
        MoveToFront(suffixes, suffix => suffix.Equals(primaryDnsSuffix, StringComparison.OrdinalIgnoreCase));
        string[] previousOrder = NetworkInterfaceHelper.GetDnsSuffixSearchOrder();
        NetworkInterfaceHelper.SetDnsSuffixSearchOrder(suffixes);
        return previousOrder;
    }

    /// <summary>
    /// Moves the first matching element to index 0 and keeps the others in order. Returns false and
    /// leaves the array unchanged when it is empty or nothing matches.
    /// </summary>
    private static bool MoveToFront<T>(T[] items, Predicate<T> match)
    {
        if (items.Length == 0)
        {
            return false;
        }
        int index = Array.FindIndex(items, match);
        if (index == -1)
        {
            return false;
        }
        T item = items[index];
        // Shifts the elements before the match one place right. Array.Copy handles the overlap, so
        // [x, y, z] with z matched becomes [x, x, y] and then [z, x, y].
        Array.Copy(items, 0, items, 1, index);
        items[0] = item;
        return true;
    }

    /// <summary>
    /// Routes the config's VPN subnet through the route table manager, which already holds the
    /// adapter info set by UpdateRouteTableAdapterInfo; the result is only logged.
    /// </summary>
    private void AddVpnSubnetRoute()
    {
        (var subnet, var netmask) = ParseSubnetAndNetmask(((VPNConfigBase)GetCurrentConfig()).VPNSubnet);
        bool value = routeTableManager.AddRoute(subnet, netmask, false);
        Logger.Info($"Add subnet to routing table {subnet} mask {netmask}, result {value}.");
    }

    private void RemoveVpnSubnetRoute()
    {
        (var subnet, var netmask) = ParseSubnetAndNetmask(((VPNConfigBase)GetCurrentConfig()).VPNSubnet);
        bool value = routeTableManager.RemoveRoute(subnet, netmask);
        Logger.Info($"Remove subnet from routing table {subnet} mask {netmask}, result {value}.");
    }

    /// <summary>
    /// Records the default adapter's gateway, local address and interface index, plus the current
    /// network id, in the route table manager.
    /// </summary>
    private void UpdateRouteTableAdapterInfo()
    {
        var defaultAdapterInformation = NetworkInterfaceHelper.GetDefaultAdapterInformation();
        // The setters run inside one transaction; the finally block ends it even if a setter
        // throws.
        routeTableManager.BeginTransaction();
        try
        {
            routeTableManager.SetGatewayAddress(defaultAdapterInformation.Item1);
            routeTableManager.SetLocalAddress(defaultAdapterInformation.Item2);
            routeTableManager.SetInterfaceIndex(defaultAdapterInformation.Item3);
            routeTableManager.SetNetworkId(((VPNConfigBase)GetCurrentConfig()).NetworkId);
        }
        finally
        {
            routeTableManager.EndTransaction();
        }
    }

    /// <summary>
    /// Raises the metric of every other Up interface whose metric is at or below the VPN
    /// interface's, by setting it to the sum of the two. Does nothing when the VPN interface's
    /// index cannot be obtained.
    /// </summary>
    private void CheckAndFixMetrics()
    {
        Logger.Info("CheckAndFixMetrics for " + ((VPNConfigBase)GetCurrentConfig()).DisplayName);
        NetworkInterface vpnNetworkInterface = GetVpnNetworkInterface();
        if (NetworkInterfaceHelper.TryGetNetworkInterfaceIndex(vpnNetworkInterface, out var iFace))
        {
            uint num = StatusTracker.GetInterfaceMetric((uint)iFace);
            NetworkInterface[] allInterfaces = NetworkInterfaceHelper.GetAllInterfaces();
            foreach (NetworkInterface networkInterface in allInterfaces)
            {
                if (!networkInterface.Id.Equals(vpnNetworkInterface.Id) && networkInterface.OperationalStatus == OperationalStatus.Up &&
                    NetworkInterfaceHelper.TryGetNetworkInterfaceIndex(networkInterface, out var iFace2))
                {
                    uint num2 = StatusTracker.GetInterfaceMetric((uint)iFace2);
                    // For example, with a VPN metric of 5, an interface with metric 3 becomes 8
                    // and one with metric 25 is left alone.
                    if (num2 <= num)
                    {
                        Logger.Warn($"Interface \"{networkInterface.Name}\" has metric: {num2} <= {num}");
                        NetworkInterfaceHelper.SetInterfaceMetric(networkInterface.Name, num + num2);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Ignores the finished delay task and runs the monitoring loop on the thread pool.
    /// </summary>
    private Task StartLatencyMonitoring(Task t)
    {
        return Task.Run(MonitorLatency);
    }

    /// <summary>
    /// Measures once per interval until the token is cancelled; measurement errors are logged and
    /// the loop continues.
    /// </summary>
    private void MonitorLatency()
    {
        while (!latencyCts.IsCancellationRequested)
        {
            try
            {
                MeasureLatency();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error measuring latency: " + ex.Message);
            }

            // The polling interval is in seconds from the app config. A missing config or a value
            // of 0 or less falls back to 600.
            int num = WebApi.AppConfig?.LatencyMeasurementPollingInterval ?? 0;
            if (num <= 0)
            {
                num = 600;
            }

            // Waiting on the token's handle returns early on cancellation, so Disconnected ends
            // the loop without waiting for a full interval.
            latencyCts.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(num));
        }
    }

    /// <summary>
    /// Starts exclusion-mode split tunneling with no VPN gateway or interface (None and -1) and
    /// records the result in splitTunnelActive.
    /// </summary>
    private async Task StartSplitTunnelingOnConnectingAsync()
    {
        Logger.Info($"Starting split-tunneling because of OnConnecting and exclusionMode={((VPNConfigBase)GetCurrentConfig()).SplitTunnelingExclusionMode}");
        bool started = await StartSplitTunnelingAsync((VPNConfigBase)GetCurrentConfig(), IPAddress.None, -1);
        SetSplitTunnelActive(started);
        StatusTracker.Refresh(true, null);
    }

    /// <summary>
    /// Pings the gateway IP three times and averages the round-trip time over the replies received.
    /// The average is only logged.
    /// </summary>
    private void MeasureLatency()
    {
        long num = 0L;
        long num2 = 0L;
        for (int i = 0; i < 3; i++)
        {
            // A null gateway IP or a failed send throws here; MonitorLatency catches and logs the
            // exception.
            PingReply pingReply = new Ping().Send(GetGatewayIp());
            if (pingReply != null)
            {
                num += pingReply?.RoundtripTime ?? 0;
                num2++;
            }
        }

        if (num2 > 0)
        {
            // For example, replies of 20, 30 and 40 ms give 90 / 3 = 30 ms.
            num /= num2;
            Logger.Trace($"ping latency to {GetGatewayIp()} after {num2} attempts: {num}ms");
        }
    }

    /// <summary>
    /// Opens the cached SDP service for the current network and waits for its Opened callback;
    /// returns false if another open holds the lock or the channel is not usable.
    /// </summary>
    private async Task<bool> OpenSdpServiceAsync()
    {
        // Tries the lock for 1 ms instead of queueing, so a concurrent open returns false at once.
        if (!SdpOpenLock.Wait(1))
        {
            Logger.Warn("Duplicate attempt to call service.open, exiting");
            return false;
        }
        try
        {
            var cts = new CancellationTokenSource();

            // Continuations run asynchronously, so completing this from the Opened event handler
            // does not run the rest of the open on the event thread.
            sdpOpenedCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Cancelling or faulting the completion cancels the token, which aborts the channel
            // waits below.
            sdpOpenedCompletion.Task.ContinueWith(_ =>
            {
                cts.Cancel();
            }, TaskContinuationOptions.OnlyOnCanceled);
            sdpOpenedCompletion.Task.ContinueWith(_ =>
            {
                cts.Cancel();
            }, TaskContinuationOptions.OnlyOnFaulted);
            // The channel must be open and able to send before the previous service is cleaned up.
            if (!await GetSdpChannel().WhenOpenedAndCanSend(cts.Token))
            {
                Logger.Info("Cannot open sdp service - channel is not open");
                return false;
            }
            Logger.Trace(((VPNConfigBase)GetCurrentConfig()).DisplayName + " continues OpenSdpServiceAsync on SDP channel opened");
            // Detaches handlers from the previous service and closes its connection before a
            // service is taken from the cache.
            CleanupSdpService(GetCurrentConfig());
            // Checked again because the channel can close while the cleanup runs.
            if (!await GetSdpChannel().WhenOpened(cts.Token))
            {
                Logger.Info("Cannot open sdp service - channel closed during cleanup");
                return false;
            }
            IAService svc = GetSdpService();
            // Each handler is removed before it is added, so this instance never ends up
            // subscribed twice to the same service.
            svc.Opened -= new EventHandler<ServiceConnectionState>(OnSdpServiceOpened2);
            svc.Opened += new EventHandler<ServiceConnectionState>(OnSdpServiceOpened2);
            svc.ClosedBySdpc -= new EventHandler<ServiceConnectionError>(OnSdpServiceClosedBySdpc);
            svc.ClosedBySdpc += new EventHandler<ServiceConnectionError>(OnSdpServiceClosedBySdpc);
            // The domain name is passed only for public networks; otherwise null is passed.
            await svc.Open(IsPublicNetwork() ? ((VPNConfigBase)GetCurrentConfig()).DomainName : null);
            try
            {
                // Finishes when OnSdpServiceOpened2 sets the result, or throws when
                // CancelSdpOpenWait cancels it.
                await sdpOpenedCompletion.Task;
                return true;
            }
            finally
            {
                // On any outcome except success, the opening entry is cleared, but only if it
                // still points to this service.
                if (!sdpOpenedCompletion.Task.IsCompletedSuccessfully)
                {
                    ClearOpeningService(((VPNConfigBase)GetCurrentConfig()).NetworkId, svc);
                }
            }
        }
        finally
        {
            // Released on every path, including the early false returns and exceptions.
            SdpOpenLock.Release();
        }
    }

    /// <summary>
    /// Returns null for a null or unknown network id. Otherwise the state comes from the connection
    /// manager and the private IP from the VPN interface's IPv4 address.
    /// </summary>
    public VpnConnectionInfo GetConnectionInfo(string networkId)
    {
        lock (connections)
        {
            if (networkId != null && connections.ContainsKey(networkId))
            {
                VpnConnectionInfo info = new VpnConnectionInfo
                {
                    NetworkId = networkId,
                    ConnectionState = GetConnectionManager().CurrentConnectionState,
                    Duration = GetDuration()
                };
                NetworkInterface networkInterface = GetVpnNetworkInterface();
                // The private IP is null when there is no VPN interface or it has no IPv4 address.
                info.PrivateIp = networkInterface == null ? null : NetworkInterfaceHelper.GetIpv4Address(networkInterface)?.ToString();
                info.IsUserTriggered = GetIsUserTriggered();
                info.InitiatedFromTrustedNetwork = GetInitiatedFromTrustedNetwork();
                return info;
            }

            return null;
        }
    }

    /// <summary>
    /// Ends split tunneling in the SWG session, if one is set.
    /// </summary>
    public void Finalize()
    {
        sdpSession?.FinalizeSplitTunneling();
    }

    /// <summary>
    /// Throws InvalidCastException when the config is not a TConfig. The update result is
    /// discarded.
    /// </summary>
    public void UpdateConnection(VPNConfigBase config)
    {
        AddOrUpdateConnection((TConfig)(object)config);
    }

    /// <summary>
    /// True only for split tunneling in inclusion mode with at least one FQDN. An empty or null
    /// FQDN list, or exclusion mode, gives false.
    /// </summary>
    public bool ShouldUseFqdnSplitTunneling()
    {
        if ((((VPNConfigBase)GetCurrentConfig()).SplitTunnelingFQDNs?.Any() ?? false) && ((VPNConfigBase)GetCurrentConfig()).SplitTunnelingEnabled)
        {
            return !((VPNConfigBase)GetCurrentConfig()).SplitTunnelingExclusionMode;
        }

        return false;
    }

    public (IPAddress, IPAddress) ParseSubnetAndNetmask(string subnetText)
    {
        try
        {
            IPAddress item = IPAddress.Parse(subnetText.Split('/')[0]);
            // Only the first two slash-separated parts are read; any further parts are ignored.
            IPAddress item2 = NetworkInterfaceHelper.NetmaskValueToIPAddress(int.Parse(subnetText.Split('/')[1]));
            return (item, item2);
        }
        catch (Exception exception)
        {
            Logger.Error(exception, "Error in GetSubnetAndNetmask : " + exception.Message);
            return (null, null);
        }
    }

    public void SetConnectedAt(DateTime value)
    {
        connectedAt = value;
    }

    /// <summary>
    /// Any state other than Disconnected, including Connecting, measures from the last value stored
    /// in connectedAt. Disconnected reports zero.
    /// </summary>
    public TimeSpan GetDuration()
    {
        if (GetConnectionManager().CurrentConnectionState != VPNConnectionState.Disconnected)
        {
            return DateTime.Now.Subtract(connectedAt);
        }

        return TimeSpan.Zero;
    }
}
