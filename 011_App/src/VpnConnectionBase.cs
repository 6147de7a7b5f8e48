/*
 * Base for one VPN connection that keeps a table of known network configs, drives a single active
 * connection through its state machine, and coordinates the SDP service, split tunneling, IPv6,
 * DNS and routing side effects. Connecting goes through ConnectInternalAsync, which picks a
 * config, runs OnConnecting and the subclass's PrepareForConnect, and waits for the Connecting
 * state. Every state change goes through SetConnectionState into OnStateChanged2, which then fans
 * out to NotifyStateChanged, HandleStateChanged, the event, the per-state waiters and the
 * listener. Opening the SDP service is serialized by a static semaphore and finishes when a
 * service callback completes sdpOpenCompletion. Disconnects record their task and network id under
 * disconnectLock so that later connects and removals can wait for them or treat them as
 * cancellation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using NetfilterRules;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Sdp.Models;
using DorlaTor.Core.Sdp.Services.Patterns;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Service.NetworkFiltering;
using ProtocolType = DorlaTor.Core.Ipc.Model.ProtocolType;

public abstract class VpnConnectionBase<TConfig> : VpnServiceBase, IVpnConnection where TConfig : VPNConfigBase
{
    /// <summary>
    /// Static, so it is shared by every connection instance of the same closed generic type: only
    /// one SDP service open can run at a time across them.
    /// </summary>
    private static readonly SemaphoreSlim sdpOpenSemaphore = new SemaphoreSlim(1);
    protected static readonly Logger log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// State held before the most recent change, passed to OnStateChanged2 as the previous state.
    /// </summary>
    private VPNConnectionState lastState;
    protected object connectionLock;
    protected DateTime connectedSince;
    private CancellationTokenSource latencyCts;
    private List<IPAddress> gatewayAddresses;
    /// <summary>
    /// Holds 0 or 1 so Interlocked can use it as a flag: 1 once an error has been reported for the
    /// current attempt, reset to 0 on entering Connecting.
    /// </summary>
    private long connectionErrorReported;
    private string gatewayIp;
    /// <summary>
    /// Holds 0 or 1 for Interlocked. A disconnect that arrives while already Disconnected sets it,
    /// and ConnectInternalAsync clears it at the start and aborts if it is set again before
    /// connecting.
    /// </summary>
    private long ipv6Suppressed;
    private Action<GatewayChangedArgs> gatewayChangedHandler;
    /// <summary>
    /// Completed by OnSdpServiceOpened2, canceled by CancelSdpOpenWait and faulted by
    /// OnUnrecoverableSdpServiceError, and awaited by OpenSdpServiceAsync.
    /// </summary>
    private TaskCompletionSource sdpOpenCompletion;
    private string gatewayLocation;
    private string gatewayPublicIp;
    private Task routingUpdateTask;
    private bool splitTunnelingStarted;
    private bool isUserTriggered;
    private bool initiatedFromTrustedNetwork;
    private bool dnsSuffixOverride;
    private NetworkInterface vpnInterface;
    /// <summary>
    /// Known configs keyed by NetworkId; the dictionary itself is the lock object for all access.
    /// </summary>
    protected readonly Dictionary<string, TConfig> connections;
    /// <summary>
    /// One waiter per state: the waiter for the current state is completed and the others are
    /// pending until that state is entered next.
    /// </summary>
    private readonly Dictionary<VPNConnectionState, TaskCompletionSource<VPNConnectionState>> stateWaiters;
    private TConfig config;
    /// <summary>
    /// Network id of the disconnect in progress. Connect and HandleStateChanged treat a match as
    /// cancellation of the connect attempt.
    /// </summary>
    private string disconnectingNetworkId;
    /// <summary>
    /// Task of the disconnect in progress; cleared only by ClearDisconnectTask when the same task
    /// instance is passed.
    /// </summary>
    private Task disconnectTask;
    private readonly object disconnectLock;
    /// <summary>
    /// Cancels the previous private-category attempt when a new Connected state or a disconnect
    /// starts.
    /// </summary>
    private CancellationTokenSource privateCategoryCts;
    protected readonly Ipv6Guard ipv6Guard;
    protected readonly Ipv6Guard physicalIpv6Guard;
    protected readonly RouteManager routeManager;
    protected PhysicalNetworkProvider physicalNetworkProvider;
    protected PhysicalNetworkDetails physicalNetworkDetails;
    private NetworkFirewall networkFirewall;
    private readonly DnsSettings dnsSettings;
    protected EventReporterService eventReporter;
    protected SdpServiceProvider sdpServiceProvider;
    private ISdpChannel<SdpChannelState> sdpChannel;
    private IConnectionListener connectionListener;
    private RoutingTable routingTable;

    public abstract void PrepareForConnect();

    public abstract Task StopAsync(string reason = null);

    public abstract AService CreateSdpService();

    public abstract NetworkInterface GetVpnNetworkInterface();

    protected abstract string GetServiceName();

    public abstract ProtocolType GetProtocolType();

    public abstract ConnectionUpdateResult RequestLocation(Location location);

    public Action<GatewayChangedArgs> GetGatewayChangedHandler()
    {
        return gatewayChangedHandler;
    }

    public void SetGatewayChangedHandler(Action<GatewayChangedArgs> handler)
    {
        gatewayChangedHandler = handler;
    }

    public string GatewayLocation
    {
        get { return gatewayLocation; }
        set { gatewayLocation = value; }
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

    public void SetRoutingUpdateTask(Task task)
    {
        routingUpdateTask = task;
    }

    public bool GetSplitTunnelingStarted()
    {
        return splitTunnelingStarted;
    }

    public void SetSplitTunnelingStarted(bool value)
    {
        splitTunnelingStarted = value;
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
    /// The full fences around the read and write make a value set by an SDP callback thread visible
    /// to other threads, such as the latency loop.
    /// </summary>
    public virtual string GetGatewayIp()
    {
        Thread.MemoryBarrier();
        string value = gatewayIp;
        Thread.MemoryBarrier();
        return value;
    }

    public virtual void SetGatewayIp(string value)
    {
        Thread.MemoryBarrier();
        gatewayIp = value;
        Thread.MemoryBarrier();
    }

    public bool GetDnsSuffixOverride()
    {
        return dnsSuffixOverride;
    }

    public void SetDnsSuffixOverride(bool value)
    {
        dnsSuffixOverride = value;
    }

    /// <summary>
    /// True only when custom DNS is enabled and the server list is non-null and non-empty.
    /// </summary>
    public bool HasCustomDns()
    {
        if (GetConfig().CustomDnsEnabled)
        {
            string[] customDns = GetConfig().CustomDns;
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
        return GetConfig().CustomDnsSuffixes;
    }

    public bool IsPublicNetwork()
    {
        return GetConfig().IsPublicNetwork;
    }

    protected NetworkInterface GetVpnInterface()
    {
        return vpnInterface;
    }

    protected void SetVpnInterface(NetworkInterface networkInterface)
    {
        vpnInterface = networkInterface;
    }

    public List<IPAddress> GetGatewayAddresses()
    {
        return gatewayAddresses;
    }

    /// <summary>
    /// Reads the 0/1 flag atomically; only 1 counts as suppressed.
    /// </summary>
    public bool IsIpv6Suppressed()
    {
        return Interlocked.Read(ref ipv6Suppressed) == 1L;
    }

    public void SetIpv6Suppressed(bool value)
    {
        Interlocked.Exchange(ref ipv6Suppressed, value ? 1L : 0L);
    }

    internal virtual void RaiseConnectionError(ConnectionErrorType errorType)
    {
        OnConnectionError(errorType);
    }

    /// <summary>
    /// Runs on entering Connecting: waits up to 30 seconds for the default adapter to come up, and
    /// returns without changes if it never does. IPv6 on that adapter is disabled only without
    /// split tunneling, and any failure in the guard or route setup is logged, not thrown.
    /// </summary>
    private void OnInitializing()
    {
        NetworkInterface defaultAdapter = WaitForDefaultAdapter();
        if (defaultAdapter == null)
        {
            log.Warn("Failed waiting for default interface to startup");
            return;
        }
        try
        {
            if (!GetConfig().SplitTunnelingEnabled)
            {
                ipv6Guard.DisableIpv6(defaultAdapter);
            }
            routeManager.Initialize(defaultAdapter);
        }
        catch (Exception e)
        {
            log.Error(e, "Error in OnInitalizing()");
        }
    }

    /// <summary>
    /// Returns false when the subnet string cannot be parsed, since ParseSubnet then yields nulls
    /// and no route is attempted.
    /// </summary>
    protected bool TryAddRoute(string subnet, int? metric = null)
    {
        bool added = false;
        var routeUtils = new RouteUtils();
        var (address, mask) = ParseSubnet(subnet);
        if (address != null && mask != null)
        {
            added = routeUtils.AddRoute(address, mask, metric);
        }
        return added;
    }

    /// <summary>
    /// Used only with inclusion-mode split tunneling, after ConfigureRoutingTable has set the
    /// physical gateway details.
    /// </summary>
    private void AddVpnSubnetRoute()
    {
        var (address, mask) = ParseSubnet(GetConfig().VPNSubnet);
        bool result = routingTable.AddSubnet(address, mask, false);
        log.Info($"Add subnet to routing table {address} mask {mask}, result {result}.");
    }

    private void RemoveVpnSubnetRoute()
    {
        var (address, mask) = ParseSubnet(GetConfig().VPNSubnet);
        bool result = routingTable.RemoveSubnet(address, mask);
        log.Info($"Remove subnet from routing table {address} mask {mask}, result {result}.");
    }

    /// <summary>
    /// Tuple items are the default adapter's gateway, local address and interface index, in that
    /// order. Begin/End bracket the updates so they apply as one change, and EndTransaction runs
    /// even if a setter throws.
    /// </summary>
    private void ConfigureRoutingTable()
    {
        var adapterInfo = NetworkInterfaceHelper.GetDefaultAdapterInformation();
        routingTable.BeginTransaction();
        try
        {
            routingTable.SetGateway(adapterInfo.Item1);
            routingTable.SetLocalAddress(adapterInfo.Item2);
            routingTable.SetInterfaceIndex(adapterInfo.Item3);
            routingTable.NetworkId = GetConfig().NetworkId;
        }
        finally
        {
            routingTable.EndTransaction();
        }
    }

    /// <summary>
    /// SpinUntil polls the predicate until the adapter is Up or 30 seconds pass. A missing adapter
    /// counts as Down, and null is returned on timeout.
    /// </summary>
    protected virtual NetworkInterface WaitForDefaultAdapter()
    {
        NetworkInterface defaultAdapter = null;
        bool isUp = SpinWait.SpinUntil(() =>
        {
            defaultAdapter = NetworkInterfaceHelper.GetDefaultNetworkAdapter();
            return (defaultAdapter?.OperationalStatus ?? OperationalStatus.Down) == OperationalStatus.Up;
        }, TimeSpan.FromSeconds(30));
        if (isUp)
        {
            return defaultAdapter;
        }
        return null;
    }

    /// <summary>
    /// The atomic exchange makes only the first error per attempt count: a second call sees 1 and
    /// returns. The config is captured before queueing, so the background cleanup targets the
    /// connection that failed even if the config changes meanwhile.
    /// </summary>
    protected void OnConnectionError(ConnectionErrorType errorType)
    {
        if (Interlocked.Exchange(ref connectionErrorReported, 1L) == 1L)
        {
            return;
        }
        TConfig currentConfig = GetConfig();
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                CleanupSdpService(currentConfig);
            }
            catch (Exception e)
            {
                log.Error(e, "Unexpected exception in OnConnectionError");
            }
        });
        eventReporter.Report(ReportingEvent.BuildNetworkEvent("network|connect_failure", GetConfig().NetworkId, GetConfig().NetworkName, GetConfig().Protocol, null)
            .WithErrorAndCallStack(errorType.ToString(), "OnConnectionError", Environment.StackTrace, "Vpn connection error"));
        GetConnectionListener().OnConnectionError(errorType);
    }

    /// <summary>
    /// Order matters: the listener hears about the change first, then state-specific setup runs,
    /// then the side effects, the event, the waiters, and finally the listener's post-change
    /// callback.
    /// </summary>
    protected virtual void OnStateChanged2(VPNConnectionState previousState, VPNConnectionState newState)
    {
        log.Debug($"OnStateChanged({newState})");
        GetConnectionListener().OnBeforeConnectionStateChanged(this, GetConfig().NetworkId, newState);
        switch (newState)
        {
            case VPNConnectionState.Connecting:
                Interlocked.Exchange(ref connectionErrorReported, 0L);
                OnInitializing();
                break;
            case VPNConnectionState.Connected:
                // connectedSince feeds GetConnectionDuration; the token source created next is
                // what stops the latency loop on Disconnected.
                connectedSince = DateTime.Now;
                latencyCts = new CancellationTokenSource();
                SetVpnInterface(GetVpnNetworkInterface());
                // Gateway addresses are read once on Connected; NotifyStateChanged picks the split
                // tunneling gateway from this list.
                gatewayAddresses = NetworkInterfaceHelper.GetGatewayAddresses(GetVpnInterface(), System.Net.Sockets.AddressFamily.InterNetwork);
                if (GetVpnInterface() != null)
                {
                    log.Info("Disable ipv6 for vpn interface: " + GetVpnInterface().Name + ", connection: " + GetConfig().NetworkId);
                    physicalIpv6Guard?.DisableIpv6(GetVpnInterface());
                }
                else
                {
                    log.Info("Cannot disable ipv6 for vpn interface (no interface found for connection: " + GetConfig().NetworkId + ")");
                }
                if (IsSplitTunnelingActive())
                {
                    ConfigureRoutingTable();
                    AddVpnSubnetRoute();
                }
                // Latency polling starts 10 seconds after connecting and runs until latencyCts is
                // canceled on Disconnected.
                Task.Delay(TimeSpan.FromSeconds(10)).ContinueWith(StartLatencyMeasurement);
                break;
            case VPNConnectionState.Disconnected:
                latencyCts?.Cancel();
                if (IsSplitTunnelingActive())
                {
                    RemoveVpnSubnetRoute();
                }
                break;
        }
        NotifyStateChanged(newState);
        HandleStateChanged(newState);
        OnConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs { OldState = previousState, NewState = newState });
        CompleteStateWaiters(previousState, newState);
        GetConnectionListener().OnConnectionStateChanged(this, GetConfig().NetworkId, newState);
    }

    /// <summary>
    /// The waiter for the state being left is replaced so later WhenInState calls for it wait for
    /// its next entry; tasks already handed out stay completed. Example: Disconnected to Connecting
    /// replaces the completed Disconnected waiter and completes the pending Connecting one.
    /// </summary>
    private void CompleteStateWaiters(VPNConnectionState previousState, VPNConnectionState newState)
    {
        lock (stateWaiters)
        {
            stateWaiters[previousState] = new TaskCompletionSource<VPNConnectionState>();
            stateWaiters[newState].SetResult(newState);
        }
    }

    /// <summary>
    /// True only for inclusion-mode split tunneling with at least one FQDN. A null FQDN list counts
    /// as empty.
    /// </summary>
    public bool IsSplitTunnelingActive()
    {
        // Example: FQDNs {"a.example"}, enabled, exclusion mode off gives true; exclusion mode on
        // gives false.
        return (GetConfig().SplitTunnelingFQDNs?.Any() ?? false) && GetConfig().SplitTunnelingEnabled && !GetConfig().SplitTunnelingExclusionMode;
    }

    /// <summary>
    /// Returns network subnet and mask retrieved from "Destination/Mask" form
    /// </summary>
    /// <param name="destinationMask"></param>
    /// <returns></returns>
    public (IPAddress, IPAddress) ParseSubnet(string destinationMask)
    {
        try
        {
            var subnet = IPAddress.Parse(destinationMask.Split('/')[0]);
            var mask = destinationMask.Split('/')[1];
            var maskIp = NetworkInterfaceHelper.NetmaskValueToIPAddress(int.Parse(mask));
            return (subnet, maskIp);
        }
        catch (Exception e)
        {
            log.Error(e, $"Error in GetSubnetAndNetmask : {e.Message}");
            return (null, null);
        }
    }

    /// <summary>
    /// Sends ICMP messages to the gateway and logs the average ping latency
    /// </summary>
    private void MeasureLatency()
    {
        // Three pings are sent and the round-trip times averaged over the counted replies: replies
        // of 20, 30 and 40 ms give 90 / 3 = 30 ms.
        var totalLatency = 0L;
        var totalSuccessAttempts = 0;
        for (int i = 0; i < 3; i++)
        {
            var ping = new Ping();
            var reply = ping.Send(GetGatewayIp());

            if(reply != null)
            {
                totalLatency += reply?.RoundtripTime ?? 0;
                totalSuccessAttempts++;
            }
        }

        if(totalSuccessAttempts > 0)
        {
            totalLatency /= totalSuccessAttempts;
            log.Trace($"ping latency to {GetGatewayIp()} after {totalSuccessAttempts} attempts: {totalLatency}ms");
        }
    }

    public void SetConnectedSince(DateTime value)
    {
        connectedSince = value;
    }

    public TimeSpan GetConnectionDuration()
    {
        // Duration counts from connectedSince in any state except Disconnected.
        if (ConnectionState != VPNConnectionState.Disconnected)
        {
            return DateTime.Now.Subtract(connectedSince);
        }
        return TimeSpan.Zero;
    }

    /// <summary>
    /// The cached service is removed first, so nothing else can fetch it while it is unsubscribed
    /// and disposed; the null checks cover the case where no service was cached.
    /// </summary>
    protected virtual void RemoveSdpService()
    {
        AService service = SdpServicesCache.RemoveService(GetConfig().NetworkId, GetServiceName()).Item1;
        service?.UnsubscribeFromChannel();
        service?.Dispose();
    }

    protected void NotifyGatewayChanged(IPAddress gatewayAddress)
    {
        GetGatewayChangedHandler()?.Invoke(new GatewayChangedArgs(gatewayAddress));
    }

    /// <summary>
    /// Waits for any open in progress to release the shared semaphore, then releases it at once so
    /// this call does not hold it.
    /// </summary>
    protected bool WaitForSdpOpenLock(TimeSpan timeout)
    {
        try
        {
            if (sdpOpenSemaphore.Wait(timeout))
            {
                sdpOpenSemaphore.Release();
            }
            return true;
        }
        catch (Exception e)
        {
            log.Error(e, "Failed waiting for an sdp service open lock");
        }
        return false;
    }

    /// <summary>
    /// Blocks the calling thread until the async open finishes. Any exception, including the cancel
    /// or fault of sdpOpenCompletion, is logged and turned into false.
    /// </summary>
    protected bool OpenSdpService()
    {
        bool opened;
        try
        {
            log.Info(GetConfig().DisplayName + " waiting on SDP service " + GetHashCode().ToString());
            opened = OpenSdpServiceAsync().GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            log.Error(e, "Exception while opening Sdp Service.");
            opened = false;
        }
        log.Info($"{GetConfig().DisplayName} completed wait SDP service. Opened={opened} . {GetHashCode()}");
        return opened;
    }

    /// <summary>
    /// Awaits the split tunneling task started in exclusion mode by OnConnecting, if any, and
    /// clears it so it is awaited only once.
    /// </summary>
    protected async Task<bool> WaitForRoutingUpdateAsync()
    {
        if (GetRoutingUpdateTask() != null)
        {
            await GetRoutingUpdateTask();
            log.Info("Completed routing table update.");
            SetRoutingUpdateTask(null);
        }
        return true;
    }

    /// <summary>
    /// Reads the field once into a local so a concurrent replacement does not change which
    /// completion is canceled; TrySetCanceled returns false if the open already finished.
    /// </summary>
    protected void CancelSdpOpenWait()
    {
        TaskCompletionSource completion = sdpOpenCompletion;
        if (completion == null)
        {
            return;
        }
        bool canceled = completion.TrySetCanceled();
        log.Info($"Cancelling SdpService open wait. Canceled={canceled}");
    }

    /// <summary>
    /// The 1 ms wait lets only one open run at a time: a second caller gives up at once with false
    /// instead of queueing. The semaphore is released in the outer finally on every exit path.
    /// </summary>
    private async Task<bool> OpenSdpServiceAsync()
    {
        if (!sdpOpenSemaphore.Wait(1))
        {
            log.Warn("Duplicate attempt to call service.open, exiting");
            return false;
        }
        try
        {
            // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
            // thread of the SDP callback that completes the source.
            sdpOpenCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var cts = new CancellationTokenSource();
            // A cancel or fault of the open completion is forwarded to this token, so the channel
            // waits below return instead of waiting forever.
            sdpOpenCompletion.Task.ContinueWith(t => cts.Cancel(), TaskContinuationOptions.OnlyOnCanceled);
            sdpOpenCompletion.Task.ContinueWith(t => cts.Cancel(), TaskContinuationOptions.OnlyOnFaulted);
            if (!await GetSdpChannel().WhenOpenedAndCanSend(cts.Token))
            {
                log.Info("Cannot open sdp service - channel is not open");
                return false;
            }
            log.Trace(GetConfig().DisplayName + " continues OpenSdpServiceAsync on SDP channel opened");
            // Any service left from an earlier attempt is closed before a new one is fetched; the
            // channel is then checked again because cleanup may close it.
            CleanupSdpService(GetConfig());
            if (!await GetSdpChannel().WhenOpened(cts.Token))
            {
                log.Info("Cannot open sdp service - channel closed during cleanup");
                return false;
            }
            IAService service = GetOrOpenSdpService();
            // Each handler is removed before it is added, so a cached service reused across
            // attempts has each handler attached only once.
            service.Opened -= OnSdpServiceOpened2;
            service.Opened += OnSdpServiceOpened2;
            service.ClosedBySdpc -= OnSdpServiceClosed;
            service.ClosedBySdpc += OnSdpServiceClosed;
            service.UnrecoverableServiceConnectionError -= OnUnrecoverableSdpServiceError;
            service.UnrecoverableServiceConnectionError += OnUnrecoverableSdpServiceError;
            // The domain name is passed only for public networks; otherwise null is passed.
            await service.Open(IsPublicNetwork() ? GetConfig().DomainName : null);
            try
            {
                // Resumes when OnSdpServiceOpened2 sets the result; a cancel or fault throws here
                // and reaches OpenSdpService's catch.
                await sdpOpenCompletion.Task;
            }
            finally
            {
                // On any outcome other than success the cache's opening marker is cleared, but
                // only if it still refers to this service.
                if (!sdpOpenCompletion.Task.IsCompletedSuccessfully)
                {
                    ClearOpeningService(GetConfig().NetworkId, service);
                }
            }
            return true;
        }
        finally
        {
            sdpOpenSemaphore.Release();
        }
    }

    protected virtual void ClearOpeningService(string networkId, IAService service)
    {
        try
        {
            SdpServicesCache.ClearOpeningServiceIfMatches(networkId, (AService)service);
        }
        catch (Exception e)
        {
            log.Error(e, "Unexpected exception while clearing opening service.");
        }
    }

    /// <summary>
    /// Takes the config explicitly so callers can clean up the connection that was current when
    /// they were scheduled. Reopening is canceled and handlers are detached before Close, so
    /// closing does not raise callbacks into this instance.
    /// </summary>
    internal void CleanupSdpService(TConfig connection)
    {
        var (service, state) = SdpServicesCache.GetServiceOrDefault(connection.NetworkId, GetServiceName());
        if (service != null)
        {
            log.Trace(connection.DisplayName + " sdpSvc cleanup.");
            service.CancelReopening();
            service.Opened -= OnSdpServiceOpened2;
            service.ClosedBySdpc -= OnSdpServiceClosed;
            service.UnrecoverableServiceConnectionError -= OnUnrecoverableSdpServiceError;
            service.Close(state.ServiceConnection, false);
            return;
        }
        log.Trace(connection.DisplayName + " sdpSvc cleanup skipped (either this is new connection instance, or cleanup was already performed)");
    }

    /// <summary>
    /// Gateway IP, location and public IP come from the service state, and each becomes null when
    /// that state is null. The username uses the access key from the service connection, falling
    /// back to the session secret; the password is replaced only when a secret key exists.
    /// Completing sdpOpenCompletion comes last so the waiting open sees the finished values.
    /// </summary>
    protected virtual void OnSdpServiceOpened2(object sender, ServiceConnectionState state)
    {
        log.Debug("OnSdpServiceOpened()");
        var sessionSecret = GetSdpChannel().Connection.SessionSecret;
        log.Debug($"Connection = 0x{GetSdpChannel().Connection.GetHashCode():X8}");
        SetGatewayIp(state?.IpAddress);
        GatewayLocation = state?.ServiceConnection?.GatewayRegion?.Name;
        SetGatewayPublicIp(state?.ServiceConnection?.GatewayPublicIp);
        GetConfig().VpnUsername = state?.ServiceConnection?.AccessKey ?? sessionSecret?.AccessKey;
        string secretKey = sessionSecret?.SecretKey;
        if (secretKey != null)
        {
            GetConfig().VpnPassword = secretKey;
        }
        ApplyNetworkResolution(GetConfig(), GetGatewayIp());
        sdpOpenCompletion.TrySetResult();
        log.Trace($"{GetConfig().DisplayName} OnSdpServiceOpened ({GetGatewayIp()}, {GetConfig().VpnUsername})");
    }

    private void OnUnrecoverableSdpServiceError(ServiceConnectionError error)
    {
        // Cleanup runs on the thread pool and this handler blocks until it is done, so the service
        // is closed before the open is failed and the state drops to Disconnected.
        Task.Run(CleanupCurrentSdpServiceAsync).Wait();
        log.Trace("OnUnrecoverableSdpSvcConnError(" + GetConfig().DisplayName + ")");
        sdpOpenCompletion.TrySetException(new SdpConnectionException(error));
        SetConnectionState(VPNConnectionState.Disconnected);
    }

    /// <summary>
    /// Locks the instance so transitions and their notifications do not interleave. Error is never
    /// left as the resting state: Connected to Error notifies (Connected, Error) and then (Error,
    /// Disconnected). Setting the current state again does nothing.
    /// </summary>
    internal void SetConnectionState(VPNConnectionState state)
    {
        lock (this)
        {
            if (ConnectionState != state)
            {
                lastState = ConnectionState;
                ConnectionState = state;
                OnStateChanged2(lastState, ConnectionState);
                if (ConnectionState == VPNConnectionState.Error)
                {
                    lastState = ConnectionState;
                    ConnectionState = VPNConnectionState.Disconnected;
                    OnStateChanged2(lastState, ConnectionState);
                }
            }
        }
    }

    protected virtual IAService GetOrOpenSdpService()
    {
        // Reuses the cached service for this network and service name, or creates one through
        // CreateSdpService, and marks it as the one being opened.
        var (service, state) = SdpServicesCache.GetOrAddSdpService(GetConfig().NetworkId, CreateSdpService, GetServiceName());
        SdpServicesCache.SetOpeningService(GetConfig().NetworkId, state);
        return service;
    }

    public TConfig GetConfig()
    {
        return config;
    }

    private void SetConfig(TConfig value)
    {
        config = value;
    }

    VPNConfigBase IVpnConnection.Config => GetConfig();

    protected ISdpChannel<SdpChannelState> GetSdpChannel()
    {
        return sdpChannel;
    }

    protected void SetSdpChannel(ISdpChannel<SdpChannelState> channel)
    {
        sdpChannel = channel;
    }

    public VPNConnectionState ConnectionState { get; private set; }

    /// <summary>
    /// All collections, locks and guards are created before the injected dependencies are stored.
    /// The instance starts Disconnected.
    /// </summary>
    public VpnConnectionBase(SdpServiceProvider sdpServiceProvider, PhysicalNetworkDetails physicalNetworkDetails, NetworkFirewall networkFirewall, ISdpChannel<SdpChannelState> sdpChannel, EventReporterService eventReporter, DnsSettings dnsSettings)
    {
        lastState = VPNConnectionState.Disconnected;
        connectionLock = new object();
        gatewayAddresses = new List<IPAddress>();
        connections = new Dictionary<string, TConfig>();
        stateWaiters = new Dictionary<VPNConnectionState, TaskCompletionSource<VPNConnectionState>>();
        disconnectLock = new object();
        privateCategoryCts = new CancellationTokenSource();
        ipv6Guard = new Ipv6Guard();
        physicalIpv6Guard = new Ipv6Guard();
        routeManager = new RouteManager();
        ConnectionState = VPNConnectionState.Disconnected;
        routingTable = new RoutingTable();
        SetSdpChannel(sdpChannel);
        this.eventReporter = eventReporter;
        this.sdpServiceProvider = sdpServiceProvider;
        this.physicalNetworkDetails = physicalNetworkDetails;
        this.networkFirewall = networkFirewall;
        this.dnsSettings = dnsSettings;
        // A waiter exists for every state value so the indexers in WhenInState and
        // CompleteStateWaiters never miss a key. Disconnected starts completed to match the
        // initial state.
        foreach (VPNConnectionState state in Enum.GetValues(typeof(VPNConnectionState)))
        {
            stateWaiters[state] = new TaskCompletionSource<VPNConnectionState>();
            if (state == VPNConnectionState.Disconnected)
            {
                stateWaiters[state].SetResult(state);
            }
        }
    }

    public IConnectionListener GetConnectionListener()
    {
        return connectionListener;
    }

    public void SetConnectionListener(IConnectionListener listener)
    {
        connectionListener = listener;
    }

    public event EventHandler<ConnectionStateChangedEventArgs> OnConnectionStateChanged;

    /// <summary>
    /// A disconnect in progress for the same network is awaited first, so removal does not race it.
    /// An unknown id returns without action. Only when the removed network is the active one in
    /// Connecting, Connected or Reconnecting is it stopped and its SDP service removed.
    /// </summary>
    public async ValueTask RemoveConnectionAsync(string networkId)
    {
        Task pendingDisconnect = null;
        string pendingNetworkId = null;
        lock (disconnectLock)
        {
            pendingDisconnect = disconnectTask;
            pendingNetworkId = disconnectingNetworkId;
        }
        if (pendingDisconnect != null && string.Equals(pendingNetworkId, networkId))
        {
            await pendingDisconnect;
        }
        TConfig removed;
        lock (connections)
        {
            connections.Remove(networkId, out removed);
        }
        if (removed == null)
        {
            return;
        }
        if (ConnectionState.IsAnyOf(VPNConnectionState.Connecting, VPNConnectionState.Connected, VPNConnectionState.Reconnecting) && string.Equals(GetConfig()?.NetworkId, networkId))
        {
            log.Info("Disconnecting " + removed.DisplayName + " since it has been removed (e.g. removed completely or access permissions revoked)");
            await StopAsync(null);
            RemoveSdpService();
        }
    }

    /// <summary>
    /// Returns the waiter's task as it is now: completed if the connection is in that state,
    /// otherwise pending until it is entered next.
    /// </summary>
    public Task<VPNConnectionState> WhenInState(VPNConnectionState state)
    {
        lock (stateWaiters)
        {
            return stateWaiters[state].Task;
        }
    }

    /// <summary>
    /// Example: re-sending an equal config returns Updated; a changed config for the active
    /// connection while Connected returns ReconnectRequired; a changed config for an inactive one
    /// is stored and returns Updated; an unknown id is stored and returns Added.
    /// </summary>
    protected ConnectionUpdateResult AddOrUpdateConnection(TConfig connection)
    {
        lock (connections)
        {
            if (connections.TryGetValue(connection.NetworkId, out TConfig existing))
            {
                log.Trace("Updating connection: " + existing.DisplayName);
                bool changed = !existing.Equals(connection);
                if (changed)
                {
                    log.Trace("Connection changing, performing an update: " + existing.DisplayName);
                    connections[connection.NetworkId] = connection;
                }
                bool isActive = GetConfig()?.NetworkId == connection.NetworkId
                    && ConnectionState.IsAnyOf(VPNConnectionState.Connected, VPNConnectionState.Connecting, VPNConnectionState.Reconnecting);
                return isActive && changed ? ConnectionUpdateResult.ReconnectRequired : ConnectionUpdateResult.Updated;
            }
            log.Trace("Adding new connection: " + connection.NetworkId);
            connections[connection.NetworkId] = connection;
            return ConnectionUpdateResult.Added;
        }
    }

    /// <summary>
    /// Item3 of the default adapter tuple is the interface index. When it is -1 the RouteUtils
    /// cache is invalidated before -1 is returned.
    /// </summary>
    internal int GetPhysicalInterfaceIndex()
    {
        int index = NetworkInterfaceHelper.GetDefaultAdapterInformation().Item3;
        log.Info($"Physical interface index: {index}");
        if (index == -1)
        {
            RouteUtils.InvalidateCache(true, null);
        }
        return index;
    }

    /// <summary>
    /// Returns IPAddress.None when the default adapter has no gateway, after invalidating the
    /// RouteUtils cache.
    /// </summary>
    internal IPAddress GetPhysicalGatewayAddress()
    {
        var adapterInfo = NetworkInterfaceHelper.GetDefaultAdapterInformation();
        if (adapterInfo.Item1 != null)
        {
            log.Info($"Physical gateway address: {adapterInfo.Item1}");
            return adapterInfo.Item1;
        }
        log.Info("Failed to retrieve physical gateway address.");
        RouteUtils.InvalidateCache(true, null);
        return IPAddress.None;
    }

    /// <summary>
    /// Disconnected stops split tunneling and restores the IPv6 and route changes. Reconnecting
    /// stops inclusion-mode split tunneling only. Connected starts inclusion-mode split tunneling,
    /// while exclusion mode was already started by OnConnecting, and sets the private network
    /// category.
    /// </summary>
    internal async void NotifyStateChanged(VPNConnectionState newState)
    {
        log.Info("OnConnectionStateChanged: {0} {1}", GetConfig().DisplayName, newState);
        switch (newState)
        {
            case VPNConnectionState.Disconnected:
                if (sdpServiceProvider != null)
                {
                    await sdpServiceProvider.StopSplitTunnelingAsync();
                }
                ipv6Guard.RestoreAll();
                routeManager.Reset();
                RouteUtils.InvalidateCache(true, null);
                break;
            case VPNConnectionState.Reconnecting:
                if (GetConfig().SplitTunnelingEnabled && !GetConfig().SplitTunnelingExclusionMode)
                {
                    log.Info($"Stopping split-tunneling because of {newState} state and exclusionMode={GetConfig().SplitTunnelingExclusionMode}");
                    // When sdpServiceProvider is null, the call is skipped.
                    if (sdpServiceProvider != null)
                    {
                        await sdpServiceProvider.StopSplitTunnelingAsync();
                    }
                }
                break;
            case VPNConnectionState.Connected:
                if (GetConfig().SplitTunnelingEnabled && !GetConfig().SplitTunnelingExclusionMode)
                {
                    log.Info($"Starting split-tunneling because of {newState} state and exclusionMode={GetConfig().SplitTunnelingExclusionMode}");
                    // The first gateway that is neither Any nor None is used; if none qualifies,
                    // Any is passed and a warning logged.
                    IPAddress vpnGateway = GetGatewayAddresses().FirstOrDefault(ipAddress => !ipAddress.IsAnyOf(IPAddress.Any, IPAddress.None), IPAddress.Any);
                    if (vpnGateway == IPAddress.Any)
                    {
                        log.Warn($"ST: VPN gateway IP address is equal to {IPAddress.Any}. SplitTunneling may malfunction.");
                    }
                    // -1 stands for no VPN interface or no IPv4 properties.
                    int vpnInterfaceIndex = GetVpnNetworkInterface()?.GetIPProperties()?.GetIPv4Properties()?.Index ?? -1;
                    await StartSplitTunnelingAsync(GetConfig(), vpnGateway, vpnInterfaceIndex);
                }
                // The earlier category attempt is canceled before the new one starts. The new
                // attempt gives up after five minutes through its token source's timeout.
                privateCategoryCts?.Cancel();
                var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
                Task.Run(() => SetPrivateNetworkCategoryAsync(cts));
                privateCategoryCts = cts;
                RouteUtils.InvalidateCache(true, null);
                // The await above yields, so the state may have moved on meanwhile; this only logs
                // that case.
                if (ConnectionState != newState)
                {
                    log.Warn($"While handling transition to {newState} connection state has changed to {ConnectionState}, skipping callback");
                }
                break;
        }
    }

    /// <summary>
    /// Returns false without a provider. Null destination and FQDN lists are sent as empty arrays,
    /// and a null VPN gateway as IPAddress.None.
    /// </summary>
    private async Task<bool> StartSplitTunnelingAsync(VPNConfigBase cfg, IPAddress vpnGatewayAddress, int vpnInterfaceIndex)
    {
        if (sdpServiceProvider == null)
        {
            return false;
        }
        var request = new SplitTunnelingRequest
        {
            Settings = new SplitTunnelingSettings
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
        return await sdpServiceProvider.StartSplitTunnelingAsync(
            physicalNetworkDetails.GetGatewayAddress(),
            vpnGatewayAddress ?? IPAddress.None,
            physicalNetworkDetails.GetInterfaceIndex(),
            vpnInterfaceIndex,
            request);
    }

    /// <summary>
    /// Refreshes the physical network details that StartSplitTunnelingAsync reads; runs on every
    /// connect through OnConnecting.
    /// </summary>
    private void UpdatePhysicalNetworkDetails()
    {
        if (physicalNetworkDetails != null)
        {
            bool updated = physicalNetworkDetails.UpdateConfiguration();
            log.Info($"PhysicalNetworkDetailsProvider.UpdateConfiguration() --> {updated}");
            return;
        }
        log.Error("PhysicalNetworkDetailsProvider is null, cannot update configuration");
    }

    /// <summary>
    /// Any other Up interface whose metric is not above the VPN's gets the sum of both metrics, so
    /// the VPN interface has the lowest metric. Example: VPN metric 5 and Wi-Fi metric 3 set Wi-Fi
    /// to 8. It does nothing if the VPN interface has no index.
    /// </summary>
    private void CheckAndFixMetrics()
    {
        log.Info("CheckAndFixMetrics for " + GetConfig().DisplayName);
        NetworkInterface vpnNetworkInterface = GetVpnNetworkInterface();
        if (NetworkInterfaceHelper.TryGetNetworkInterfaceIndex(vpnNetworkInterface, out int vpnIndex))
        {
            uint vpnMetric = RouteUtils.GetInterfaceMetric((uint)vpnIndex);
            foreach (NetworkInterface networkInterface in NetworkInterfaceHelper.GetAllInterfaces())
            {
                if (!networkInterface.Id.Equals(vpnNetworkInterface.Id)
                    && networkInterface.OperationalStatus == OperationalStatus.Up
                    && NetworkInterfaceHelper.TryGetNetworkInterfaceIndex(networkInterface, out int index))
                {
                    uint metric = RouteUtils.GetInterfaceMetric((uint)index);
                    if (metric <= vpnMetric)
                    {
                        log.Warn($"Interface \"{networkInterface.Name}\" has metric: {metric} <= {vpnMetric}");
                        NetworkInterfaceHelper.SetInterfaceMetric(networkInterface.Name, vpnMetric + metric);
                    }
                }
            }
        }
    }

    internal void HandleStateChanged(VPNConnectionState state)
    {
        log.Trace(GetConfig().DisplayName + " state changed: " + state.ToString());
        if (state == VPNConnectionState.Connected)
        {
            // Skips the Connected work when a disconnect for this network is already in progress.
            if (disconnectingNetworkId == GetConfig().NetworkId)
            {
                log.Info($"|{GetConfig().NetworkId} ({GetConfig().DisplayName}) - skipping Connected state handling since the connection attempt has been canceled via Disconnect");
                return;
            }
            NetworkStateRefresher.Refresh();
            CheckAndFixMetrics();
            // The suffix search order is changed only with custom DNS suffixes and the leak fix
            // setting on, and only once per connection: the override flag blocks a second change,
            // and the waiter on Disconnected restores the original order and clears the flag.
            if (GetConfig().CustomDnsEnabled && GetConfig().CustomDnsSuffixes.Length != 0)
            {
                if ((bool)dnsSettings?.GetSettings().DnsLeakFix)
                {
                    string[] originalSuffixSearchOrder = ApplyDnsSuffixSearchOrder(GetConfig().CustomDnsSuffixes);
                    if (!GetDnsSuffixOverride())
                    {
                        SetDnsSuffixOverride(true);
                        WhenInState(VPNConnectionState.Disconnected).ContinueWith(t =>
                        {
                            NetworkInterfaceHelper.SetDnsSuffixSearchOrder(originalSuffixSearchOrder);
                            SetDnsSuffixOverride(false);
                        });
                    }
                }
            }
        }
        // The network resolution rules added by ApplyNetworkResolution are removed as the
        // connection goes down.
        if (state.IsAnyOf(VPNConnectionState.Disconnecting, VPNConnectionState.Disconnected, VPNConnectionState.Error))
        {
            NetfilterManager.RemoveRulesByGroup("P81NetworkResolution");
        }
    }

    /// <summary>
    /// Only a Connected connection is disconnected here; faults from the fire-and-forget disconnect
    /// are logged.
    /// </summary>
    private void OnSdpServiceClosed(object sender, ServiceConnectionError error)
    {
        if (ConnectionState == VPNConnectionState.Connected)
        {
            log.Info("Disconnecting " + GetConfig().DisplayName + " since the sdp service was closed by sdpc");
            Task disconnect = DisconnectVpn(new DisconnectVpnArgs { disconnectReason = "OnSdpServiceClosed", userTriggered = false });
            disconnect.ContinueWith(t => log.Error(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }
    }

    /// <summary>
    /// Always applies a port 53 block rule with no address for the IPv6 family. Redirect and allow
    /// rules for the gateway are added only when the gateway string parses as an IP address.
    /// </summary>
    protected virtual void ApplyNetworkResolution(TConfig connection, string gatewayAddress)
    {
        FilterRule blockRule = NetfilterManager.CreateBlockRuleForAddress(null, 53, "P81NetworkResolution");
        blockRule.SetAddressFamily(NfAddressFamily.InterNetworkV6);
        var rules = new List<RuleBase> { blockRule };
        if (!string.IsNullOrEmpty(gatewayAddress) && IPAddress.TryParse(gatewayAddress, out IPAddress gateway))
        {
            rules.Add(NetfilterManager.CreateDnsRedirectRule(connection.DomainName, gateway, "P81NetworkResolution"));
            rules.Add(NetfilterManager.CreateAllowRule(gateway, 0, "P81NetworkResolution", null));
        }
        NetfilterManager.ApplyRules(rules, true);
    }

    public Task<bool> IsConnectionRegistered(string networkId)
    {
        lock (connections)
        {
            return Task.FromResult(connections.ContainsKey(networkId));
        }
    }

    /// <summary>
    /// The suppression flag is cleared first; a disconnect that arrives before the check below sets
    /// it and makes this connect return quietly.
    /// </summary>
    private async Task ConnectInternalAsync(string networkId, bool? userTriggered)
    {
        log.Trace("Connecting to: " + networkId);
        SetIpv6Suppressed(false);
        BasicLogger.StartFlow("VPN CONNECT");
        try
        {
            Task pendingDisconnect;
            string pendingNetworkId;
            lock (disconnectLock)
            {
                pendingDisconnect = disconnectTask;
                pendingNetworkId = disconnectingNetworkId;
            }
            if (pendingDisconnect != null)
            {
                log.Trace("Waiting for " + pendingNetworkId + " to disconnect");
                // The value captured under the lock is awaited, so a concurrent clear of the field
                // does not affect it.
                await pendingDisconnect;
                // Clears the field only if it still holds this same task, so a newer disconnect's
                // record is kept.
                ClearDisconnectTask(pendingDisconnect);
            }
            try
            {
                lock (connections)
                {
                    if (!connections.TryGetValue(networkId, out TConfig connection))
                    {
                        BasicLogger.Error("VPN CONNECT", 1, "Connect request failed, reason: connection with id " + networkId + " not found", null);
                        log.Info("Can't connect - connection with id " + networkId + " not found");
                        throw ConnectionAttemptErrorCode.ConnectionNotFound.ToException(null);
                    }
                    // Connecting is allowed only from Disconnected or Error; any other state is an
                    // AlreadyConnected error.
                    VPNConnectionState state = ConnectionState;
                    if (state != VPNConnectionState.Disconnected && state != VPNConnectionState.Error)
                    {
                        BasicLogger.Error("VPN CONNECT", 1, $"Connect request failed, reason: connection with id {GetConfig().NetworkId} ({GetConfig().DisplayName}) is already active. It's state: {state}", null);
                        log.Warn($"Can't connect - connection with id {GetConfig().NetworkId} ({GetConfig().DisplayName}) is already active. It's state: {state}");
                        throw ConnectionAttemptErrorCode.AlreadyConnected.ToException(null);
                    }
                    SetConfig(connection);
                    if (userTriggered.HasValue)
                    {
                        SetIsUserTriggered(userTriggered.Value);
                    }
                    SetInitiatedFromTrustedNetwork(networkFirewall.IsTrustedNetwork());
                }
                if (IsIpv6Suppressed())
                {
                    return;
                }
                OnConnecting();
                // The waiter is fetched before PrepareForConnect so it is the one completed on
                // entering Connecting; fetched later, it could be a fresh replacement that never
                // completes.
                Task<VPNConnectionState> connecting = WhenInState(VPNConnectionState.Connecting);
                PrepareForConnect();
                await connecting;
            }
            catch (Exception e)
            {
                // Failures are reported, then mapped: a disconnect for this network turns any
                // failure into Cancelled, other non-ConnectionAttemptException errors are wrapped
                // as Unknown, and ConnectionAttemptExceptions are rethrown unchanged.
                eventReporter.Report(ReportingEvent.BuildNetworkEvent("network|connect_failure", networkId, "", null, null)
                    .WithException(e, string.Empty, "Vpn connection error"));
                lock (disconnectLock)
                {
                    if (disconnectingNetworkId == networkId)
                    {
                        BasicLogger.Debug("VPN CONNECT", "Connect goes to async part too fast or VS leaves some debug optimization");
                        BasicLogger.Error("VPN CONNECT", 1, "Exception:" + e.Message, null);
                        throw ConnectionAttemptErrorCode.Cancelled.ToException(null);
                    }
                    if (!(e is ConnectionAttemptException))
                    {
                        BasicLogger.Error("VPN CONNECT", 1, "Exception:" + e.Message, null);
                        log.Error(e);
                        throw ConnectionAttemptErrorCode.Unknown.ToException(e);
                    }
                    throw;
                }
            }
            // A disconnect that began while the connect was awaited also ends the attempt with
            // Cancelled.
            lock (disconnectLock)
            {
                if (disconnectingNetworkId == networkId)
                {
                    BasicLogger.Error("VPN CONNECT", 2, "Connection with id " + networkId + " disconnected", null);
                    BasicLogger.Debug("VPN CONNECT", "Connect goes to async part too fast or VS leaves some debug optimization");
                    throw ConnectionAttemptErrorCode.Cancelled.ToException(null);
                }
            }
        }
        finally
        {
            BasicLogger.FinishFlow("VPN CONNECT");
        }
    }

    /// <summary>
    /// Awaits the disconnect and then clears the recorded task even if it faulted, unless a newer
    /// disconnect has replaced it.
    /// </summary>
    public async Task DisconnectVpn(DisconnectVpnArgs args)
    {
        Task task = null;
        try
        {
            task = DisconnectInternal(args);
            await task;
        }
        finally
        {
            ClearDisconnectTask(task);
        }
    }

    /// <summary>
    /// Starts the disconnect without awaiting it; the continuation logs any fault and clears the
    /// recorded task once it ends.
    /// </summary>
    public async Task BeginDisconnectVpn(DisconnectVpnArgs args)
    {
        Task disconnect = DisconnectInternal(args);
        disconnect.ContinueWith(task =>
        {
            if (task.Exception != null)
            {
                log.Error(task.Exception);
            }
            ClearDisconnectTask(disconnect);
        });
    }

    /// <summary>
    /// Network id and task are recorded under the lock so connects and removals see a consistent
    /// pair. If already Disconnected, the recorded task is completed and IPv6 suppression is set,
    /// so a connect racing in stops early. Otherwise StopAsync's task becomes the recorded one.
    /// </summary>
    private Task DisconnectInternal(DisconnectVpnArgs args)
    {
        log.Trace("Disconnecting from: " + GetConfig().NetworkId);
        BasicLogger.StartFlow("VPN DISCONNECT");
        BasicLogger.Info("VPN DISCONNECT", 1, "Disconnect from network request");
        BasicLogger.Debug("VPN DISCONNECT", $"Disconnect reason: {args.disconnectReason} (userTriggered: {args.userTriggered})");
        try
        {
            privateCategoryCts?.Cancel();
            Task task;
            lock (disconnectLock)
            {
                disconnectingNetworkId = GetConfig().NetworkId;
                if (ConnectionState == VPNConnectionState.Disconnected)
                {
                    log.Info(GetConfig().NetworkId + " (" + GetConfig().DisplayName + ") is already stopped, completing disconnect task without actually disconnecting.");
                    SetIpv6Suppressed(true);
                    disconnectTask = task = Task.CompletedTask;
                }
                else
                {
                    OnDisconnecting();
                    BasicLogger.Info("VPN DISCONNECT", 2, "VPN Disconnection initiated");
                    BasicLogger.Debug("VPN DISCONNECT", $"Network Id: {GetConfig().NetworkId}; Gateway Ip: {GetGatewayIp()}; Protocol type: {GetProtocolType()}");
                    disconnectTask = task = StopAsync(null);
                }
            }
            // Only disconnects not triggered by the user are reported.
            if (!args.userTriggered)
            {
                eventReporter.Report(ReportingEvent.BuildNetworkEvent("network|disconnect_app_initiated", GetConfig().NetworkId, GetConfig().DisplayName, $"{GetProtocolType()}", args.disconnectReason));
            }
            return task;
        }
        catch (Exception e)
        {
            BasicLogger.Error("VPN DISCONNECT", 1, $"Disconnect request failed, reason: {e}", null);
            throw;
        }
        finally
        {
            BasicLogger.FinishFlow("VPN DISCONNECT");
        }
    }

    /// <summary>
    /// The reference check keeps a finished disconnect from erasing the record of a newer one that
    /// started meanwhile.
    /// </summary>
    private void ClearDisconnectTask(Task task)
    {
        lock (disconnectLock)
        {
            if (disconnectTask == task)
            {
                disconnectTask = null;
                disconnectingNetworkId = null;
            }
        }
    }

    /// <summary>
    /// Returns null when the id is null or not registered. Every registered id reports this
    /// instance's single state and duration, not a per-network one.
    /// </summary>
    public VpnConnectionInfo GetConnectionInfo(string networkId)
    {
        lock (connections)
        {
            if (networkId != null && connections.ContainsKey(networkId))
            {
                var info = new VpnConnectionInfo
                {
                    NetworkId = networkId,
                    ConnectionState = ConnectionState,
                    Duration = GetConnectionDuration()
                };
                NetworkInterface vpnNetworkInterface = GetVpnNetworkInterface();
                info.PrivateIp = vpnNetworkInterface == null ? null : NetworkInterfaceHelper.GetIpv4Address(vpnNetworkInterface)?.ToString();
                info.IsUserTriggered = GetIsUserTriggered();
                info.InitiatedFromTrustedNetwork = GetInitiatedFromTrustedNetwork();
                return info;
            }
            return null;
        }
    }

    protected virtual void OnConnecting()
    {
        UpdatePhysicalNetworkDetails();
        // Exclusion-mode split tunneling starts during connecting, before the VPN gateway is
        // known; WaitForRoutingUpdateAsync awaits the stored task.
        if (GetConfig().SplitTunnelingEnabled && GetConfig().SplitTunnelingExclusionMode)
        {
            SetRoutingUpdateTask(Task.Run(StartSplitTunnelingOnConnectingAsync));
        }
    }

    /// <summary>
    /// The config is captured now, so the cleanup that runs on reaching Disconnected targets this
    /// connection even if the config changes meanwhile.
    /// </summary>
    protected virtual void OnDisconnecting()
    {
        TConfig currentConfig = GetConfig();
        WhenInState(VPNConnectionState.Disconnected).ContinueWith(task => CleanupSdpService(currentConfig));
    }

    public void Finalize()
    {
        sdpServiceProvider?.Shutdown();
    }

    public void UpdateConfig(VPNConfigBase connection)
    {
        AddOrUpdateConnection((TConfig)connection);
    }

    public async Task ConnectVpn(string networkId, bool? userTriggered)
    {
        await ConnectInternalAsync(networkId, userTriggered);
    }

    private async Task SetPrivateNetworkCategoryAsync(CancellationTokenSource cts)
    {
        NetworkInterface vpnNetworkInterface = GetVpnNetworkInterface();
        if (vpnNetworkInterface == null)
        {
            log.Warn(GetConfig().DisplayName + " - Could not set network category to Private due to VPN network interface not being found.");
            return;
        }
        try
        {
            // Sets the category at once if the adapter is already identified. Otherwise it waits
            // for identification until the token is canceled by a new attempt, a disconnect or the
            // five-minute timeout.
            using (var networkList = new NetworkListManagerHelper())
            {
                bool success;
                if (networkList.IsAdapterIdentified(vpnNetworkInterface.Id))
                {
                    log.Info(GetConfig().DisplayName + " - Adapter identified, setting network category to Private.");
                    success = networkList.SetNetworkCategory(NetworkCategory.Private, vpnNetworkInterface.Id);
                }
                else
                {
                    log.Info(GetConfig().DisplayName + " - Adapter not identified, waiting for identification...");
                    success = await networkList.WaitAndSetNetworkCategoryAsync(vpnNetworkInterface, NetworkCategory.Private, cts.Token);
                }
                if (success)
                {
                    log.Info(GetConfig().DisplayName + " - Network category was set to private successfully");
                }
                else
                {
                    log.Warn(GetConfig().DisplayName + " - Failed to set network category to Private.");
                }
            }
        }
        catch (Exception e)
        {
            log.Error(e, GetConfig().DisplayName + " - Failed to set network category to Private");
        }
    }

    /// <summary>
    /// The suffixes are copied first so the config's array is not reordered. The primary DNS
    /// suffix, if in the list, is moved to the front, and the order in place before the change is
    /// returned for restoring.
    /// </summary>
    private static string[] ApplyDnsSuffixSearchOrder(string[] suffixes)
    {
        suffixes = suffixes.ToArray();
        string primaryDnsSuffix = IPGlobalProperties.GetIPGlobalProperties().DomainName;
        MoveToFront(suffixes, suffix => suffix.Equals(primaryDnsSuffix, StringComparison.OrdinalIgnoreCase));
        string[] originalSearchOrder = NetworkInterfaceHelper.GetDnsSuffixSearchOrder();
        NetworkInterfaceHelper.SetDnsSuffixSearchOrder(suffixes);
        return originalSearchOrder;
    }

    /// <summary>
    /// Array.Copy handles the overlap, shifting the items before the match right by one. Example:
    /// ["a","b","corp","c"] with a match at 2 becomes ["a","a","b","c"], then ["corp","a","b","c"].
    /// </summary>
    private static bool MoveToFront<TItem>(TItem[] items, Predicate<TItem> match)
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
        TItem item = items[index];
        Array.Copy(items, 0, items, 1, index);
        items[0] = item;
        return true;
    }

    /// <summary>
    /// Continuation of the 10-second delay; runs the loop on the thread pool.
    /// </summary>
    private Task StartLatencyMeasurement(Task task)
    {
        return Task.Run(MeasureLatencyLoop);
    }

    private void MeasureLatencyLoop()
    {
        while (!latencyCts.IsCancellationRequested)
        {
            try
            {
                MeasureLatency();
            }
            catch (Exception e)
            {
                log.Error(e, "Error measuring latency: " + e.Message);
            }
            // A missing or non-positive configured interval falls back to 600 seconds. The wait
            // returns early when latencyCts is canceled, so the loop ends soon after a disconnect.
            int interval = WebApi.AppConfig?.LatencyMeasurementPollingInterval ?? 0;
            if (interval <= 0)
            {
                interval = 600;
            }
            latencyCts.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(interval));
        }
    }

    private async Task CleanupCurrentSdpServiceAsync()
    {
        CleanupSdpService(GetConfig());
    }

    /// <summary>
    /// The VPN gateway is unknown while connecting, so None and index -1 are passed; the result is
    /// stored as the split tunneling started flag.
    /// </summary>
    private async Task StartSplitTunnelingOnConnectingAsync()
    {
        log.Info($"Starting split-tunneling because of OnConnecting and exclusionMode={GetConfig().SplitTunnelingExclusionMode}");
        SetSplitTunnelingStarted(await StartSplitTunnelingAsync(GetConfig(), IPAddress.None, -1));
        RouteUtils.InvalidateCache(true, null);
    }
}
