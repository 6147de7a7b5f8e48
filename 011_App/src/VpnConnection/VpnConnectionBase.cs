/*
 * Provides the protocol-independent part of a VPN connection. Subclasses supply the tunnel
 * protocol, the SDP service factory and the VPN interface, while this class stores configurations
 * by network id, runs the connect and disconnect flows, and opens the SDP service that supplies
 * gateway address and credentials. ConnectAsync selects a config, starts exclusion-mode routing in
 * the background, then calls ConnectProtocolAsync. WaitForSdpService blocks until
 * OnSdpServiceOpened2 completes the shared TaskCompletionSource. OnStateChanged adjusts metrics,
 * DNS suffixes, IPv6, filter rules, routing, network category and latency polling per state, and
 * the Disconnected branch undoes what Connected changed. Shared state includes Connections under
 * its own lock, a static one-at-a-time semaphore, and interlocked cancellation, gateway IP and
 * event fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.EventReporters;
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
using VpnNetworking;
using VpnContracts;
using TrustedNetworks;
using ServiceSettings;
using NetworkInfo;
using Notifications;
using ProtocolSelection;
using NetworkAdapters;
using Reporting;
using SplitTunnelingConfig;
using Routing;
using FilterRules;
using NetworkCategories;
using ServiceLifetime;

namespace VpnConnection;

/// <summary>
/// TVpnConfig is the protocol-specific configuration, and every stored config, the current config
/// and cleanup calls use that type. ApplyConfiguration casts its VPNConfigBase argument to
/// TVpnConfig, so passing a config of another subclass throws InvalidCastException.
/// </summary>
public abstract class VpnConnectionBase<TVpnConfig> : IVpnConnection, IVpnConfigProvider
    where TVpnConfig : VPNConfigBase
{
    /// <summary>
    /// Starting port until OnSdpServiceOpened2 replaces it with the port reported by the service
    /// connection.
    /// </summary>
    private const int DefaultTunnelingPort = 1194;
    /// <summary>
    /// Replaced by the service connection port when one is reported; otherwise the previous value
    /// is kept.
    /// </summary>
    private int _defaultPort = DefaultTunnelingPort;
    /// <summary>
    /// Replaced by the service connection protocol when one is reported; otherwise it stays "udp"
    /// or the last reported value.
    /// </summary>
    private string _protocol = "udp";

    #region Private Properties

    private TrustedNetworkDetector _trustedNetworkDetector;

    private readonly SettingsProvider _settingsProvider;

    protected readonly RouteCollector ConnectivityGuard;

    private readonly ConnectionNotifier _notificationManager;

    private readonly INetworkInterfaceHelper _networkInterfaceHelper;

    private readonly NetworkInformationProvider _networkInformationProvider;

    /// <summary>
    /// Controls the background task that sets the VPN network category to Private. Each Connected
    /// cancels the previous source and stores a new one with a 5-minute timeout, and DisconnectVpn
    /// cancels it.
    /// </summary>
    private CancellationTokenSource _connectingCancellationTokenSource = new();

    /// <summary>
    /// Static in a generic class, so one semaphore with a count of 1 is shared by all instances of
    /// the same closed TVpnConfig type. It lets only one OpenSdpServiceAsync run at a time.
    /// </summary>
    private static readonly SemaphoreSlim LockObj;

    /// <summary>
    /// Stops the periodic latency measurement.
    /// </summary>
    private CancellationTokenSource _latencyCancellation;

    /// <summary>
    /// Filled on Connected, either from the gateway IP override or from the VPN interface's IPv4
    /// gateways. Include-mode split tunneling reads the first usable entry.
    /// </summary>
    private List<IPAddress> _gatewayAddresses = new();

    /// <summary>
    /// Read and written only through GetGatewayIp and SetGatewayIp, which wrap each access in full
    /// memory barriers.
    /// </summary>
    private string _gatewayIp;

    /// <summary>
    /// User canceled to connect, using Disconnect method.
    /// </summary>
    private long _userCancelled;

    /// <summary>
    /// Created fresh for each OpenSdpServiceAsync run. It is completed by OnSdpServiceOpened2 and
    /// cancelled by CancelSdpOpenWait, and that outcome decides whether the open succeeded.
    /// </summary>
    private TaskCompletionSource SdpServiceOpenTcs;

    /// <summary>
    /// Cleared on the first Connected, so the startup-to-connection time is reported only once per
    /// instance.
    /// </summary>
    private bool _isFirstConnection = true;

    /// <summary>
    /// A stopwatch used to measure the total time between the connection start and the connection end, for reporting purposes.
    /// </summary>
    private readonly Stopwatch _vpnConnectTimeStopWatch = new();

    protected readonly ProtocolPreferenceStore _processHelper;

    /// <summary>
    /// Holds the original metrics of interfaces that CheckAndFixMetrics raised, so RevertMetrics
    /// can put them back on Disconnected.
    /// </summary>
    private List<InterfaceMetric> _interfaceMetrics;

    /// <summary>
    /// A bool to mark it is a restricted connection
    /// </summary>
    private bool _isRestrictedConnectionEnabled;

    /// <summary>
    /// Dictionary of the active connections.
    /// Key is the networkId and the value is the config.
    /// </summary>
    protected readonly Dictionary<string, TVpnConfig> Connections = new();

    /// <summary>
    /// Applied to the default adapter on Connecting when split tunneling is disabled, and reverted
    /// on Disconnected.
    /// </summary>
    protected readonly Ipv6Blocker DefaultRouteSplitter = new();

    /// <summary>
    /// Applied to the VPN interface on Connected.
    /// </summary>
    protected readonly Ipv6Blocker VpnInterfaceIpv6Toggle = new();

    #endregion

    #region Log

    protected static readonly NLog.Logger _logger;

    #endregion

    #region Protected Properties

    protected ConnectionTelemetry Telemetry;

    protected readonly INetworkRouter RouteTable;

    protected AnalyticsReporter EventReporter;

    protected SplitTunnelingManager SdpChannelManager;

    /// <summary>
    /// The connection start time.
    /// </summary>
    protected DateTime connectedAt;

    private NetworkInterface _vpnNetworkInterface;

    private ISdpChannel<SdpChannelState> _sdpChannel;

    /// <summary>
    /// The current configuration.
    /// </summary>
    private TVpnConfig _currentConfig;

    private IVpnConnectionCallback _connectionCallback;

    private Action<GatewayChangedArgs> _gatewayChanged;

    private string _gatewayRegionName;

    private string _gatewayPublicIp;

    private string _gatewayRegionCountryCode;

    private string _gatewayDns;

    private Task _routingUpdateTask;

    private bool _isSplitExcludeApplied;

    private bool _isUserTriggered;

    private bool _initiatedFromTrustedNetwork;

    private string _serviceDomainName;

    private string _gatewayIpOverride;

    private bool _isRoutingConfigured;

    private EventHandler<VpnStateChangedEventArgs> _stateChanged;

    /// <summary>
    /// The DNS suffix search order that was in place before the connection changed it.
    /// </summary>
    private string[] _previousDnsSuffixes;

    protected object StateLock = new object();

    #endregion

    #region Abstract Members

    protected abstract string GetServiceKey();

    public abstract ProtocolType GetProtocolType();

    public abstract ProcessConnectionResult ConnectToLocation(Location location);

    public abstract Task<ConnectionErrorType> ConnectProtocolAsync();

    public abstract Task DisconnectProtocolAsync(string reason = null);

    public abstract AService CreateSdpService();

    public abstract NetworkInterface GetVpnNetworkInterface();

    #endregion

    #region Accessors

    /// <summary>
    /// Explicit interface implementation, so callers that only know IVpnConfigProvider get the
    /// typed current config as VPNConfigBase.
    /// </summary>
    VPNConfigBase IVpnConfigProvider.CurrentConfig => GetCurrentConfig();

    /// <summary>
    /// Replaces the whole list. CheckAndFixMetrics starts each pass with an empty list, so only
    /// that pass's changes are recorded.
    /// </summary>
    internal void SetMetricOverrides(List<InterfaceMetric> metrics)
    {
        _interfaceMetrics = metrics;
    }

    internal List<InterfaceMetric> GetMetricOverrides()
    {
        return _interfaceMetrics;
    }

    protected NetworkInterface GetVpnInterface()
    {
        return _vpnNetworkInterface;
    }

    protected void SetVpnInterface(NetworkInterface networkInterface)
    {
        _vpnNetworkInterface = networkInterface;
    }

    protected ISdpChannel<SdpChannelState> GetSdpChannel()
    {
        return _sdpChannel;
    }

    protected void SetSdpChannel(ISdpChannel<SdpChannelState> sdpChannel)
    {
        _sdpChannel = sdpChannel;
    }

    /// <summary>
    /// Virtual so a subclass can supply a different blocker. OnInitializing applies it and the
    /// Disconnected branch of OnConnectionStateChangedAsync reverts it.
    /// </summary>
    protected virtual IIpv6Blocker GetSplitTunnelRouter()
    {
        return DefaultRouteSplitter;
    }

    /// <summary>
    /// Virtual. The Connected branch of OnStateChanged tolerates a null return through the
    /// null-conditional call.
    /// </summary>
    protected virtual IIpv6Blocker GetIpv6Toggle()
    {
        return VpnInterfaceIpv6Toggle;
    }

    protected int GetPort()
    {
        return _defaultPort;
    }

    protected string GetProtocol()
    {
        return _protocol;
    }

    public TVpnConfig GetCurrentConfig()
    {
        return _currentConfig;
    }

    public void SetCurrentConfig(TVpnConfig config)
    {
        _currentConfig = config;
    }

    public IVpnConnectionCallback GetConnectionCallback()
    {
        return _connectionCallback;
    }

    public void SetConnectionCallback(IVpnConnectionCallback callback)
    {
        _connectionCallback = callback;
    }

    public Action<GatewayChangedArgs> GetGatewayChanged()
    {
        return _gatewayChanged;
    }

    public void SetGatewayChanged(Action<GatewayChangedArgs> gatewayChanged)
    {
        _gatewayChanged = gatewayChanged;
    }

    public string GetGatewayRegionName()
    {
        return _gatewayRegionName;
    }

    public void SetGatewayRegionName(string value)
    {
        _gatewayRegionName = value;
    }

    public string GetGatewayPublicIp()
    {
        return _gatewayPublicIp;
    }

    public void SetGatewayPublicIp(string value)
    {
        _gatewayPublicIp = value;
    }

    public string GetGatewayRegionCountryCode()
    {
        return _gatewayRegionCountryCode;
    }

    public void SetGatewayRegionCountryCode(string value)
    {
        _gatewayRegionCountryCode = value;
    }

    public string GetGatewayDns()
    {
        return _gatewayDns;
    }

    public void SetGatewayDns(string value)
    {
        _gatewayDns = value;
    }

    public Task GetRoutingUpdateTask()
    {
        return _routingUpdateTask;
    }

    public void SetRoutingUpdateTask(Task task)
    {
        _routingUpdateTask = task;
    }

    public bool IsSplitExcludeApplied()
    {
        return _isSplitExcludeApplied;
    }

    public void SetSplitExcludeApplied(bool value)
    {
        _isSplitExcludeApplied = value;
    }

    public bool IsUserTriggeredFlag()
    {
        return _isUserTriggered;
    }

    public void SetUserTriggered(bool value)
    {
        _isUserTriggered = value;
    }

    public bool IsInitiatedFromTrustedNetwork()
    {
        return _initiatedFromTrustedNetwork;
    }

    public void SetInitiatedFromTrustedNetwork(bool value)
    {
        _initiatedFromTrustedNetwork = value;
    }

    public string GetServiceDomainName()
    {
        return _serviceDomainName;
    }

    protected void SetServiceDomainName(string value)
    {
        _serviceDomainName = value;
    }

    public string GetGatewayIpOverride()
    {
        return _gatewayIpOverride;
    }

    protected void SetGatewayIpOverride(string value)
    {
        _gatewayIpOverride = value;
    }

    /// <summary>
    /// The barriers before and after the read make a value written on another thread, such as the
    /// SDP opened callback, visible to readers like the latency loop.
    /// </summary>
    public virtual string GetGatewayIp()
    {
        System.Threading.Thread.MemoryBarrier(); string a = _gatewayIp;
        System.Threading.Thread.MemoryBarrier();
        return a;
    }

    /// <summary>
    /// The barriers around the write pair with those in GetGatewayIp.
    /// </summary>
    public virtual void SetGatewayIp(string value)
    {
        System.Threading.Thread.MemoryBarrier(); _gatewayIp = value; System.Threading.Thread.MemoryBarrier();
    }

    public bool IsRoutingConfiguredFlag()
    {
        return _isRoutingConfigured;
    }

    public void SetRoutingConfigured(bool value)
    {
        _isRoutingConfigured = value;
    }

    /// <summary>
    /// Gets the public network.
    /// </summary>
    public bool IsPublicNetworkConfig() => GetCurrentConfig().IsPublicNetwork;

    public List<IPAddress> GetGatewayAddresses()
    {
        return _gatewayAddresses;
    }

    /// <summary>
    /// A value of 1 means a Disconnect cancelled the attempt. ConnectAsync resets it to 0 at its
    /// start.
    /// </summary>
    public bool IsCancelled()
    {
        return Interlocked.Read(ref _userCancelled) == 1;
    }

    public void SetCancelled(bool value)
    {
        Interlocked.Exchange(ref _userCancelled, value ? 1 : 0);
    }

    public string[] GetDnsSuffixSearchOrder()
    {
        return _previousDnsSuffixes;
    }

    private void SetDnsSuffixSearchOrder(string[] suffixes)
    {
        _previousDnsSuffixes = suffixes;
    }

    public bool IsRestrictedNetwork()
    {
        return _isRestrictedConnectionEnabled;
    }

    /// <summary>
    /// A lock-free compare-and-swap loop. If another thread changes the delegate between the read
    /// and the exchange, CompareExchange returns a different value and the combine is retried with
    /// the fresh delegate, so no concurrent subscription is lost.
    /// </summary>
    public void AddStateChanged(EventHandler<VpnStateChangedEventArgs> handler)
    {
        EventHandler<VpnStateChangedEventArgs> current, updated;
        do
        {
            current = _stateChanged;
            updated = (EventHandler<VpnStateChangedEventArgs>)Delegate.Combine(current, handler);
        }
        while (Interlocked.CompareExchange(ref _stateChanged, updated, current) != current);
    }

    /// <summary>
    /// Same retry loop as AddStateChanged, using Delegate.Remove. Removing a handler that is not
    /// subscribed leaves the delegate unchanged.
    /// </summary>
    public void RemoveStateChanged(EventHandler<VpnStateChangedEventArgs> handler)
    {
        EventHandler<VpnStateChangedEventArgs> current, updated;
        do
        {
            current = _stateChanged;
            updated = (EventHandler<VpnStateChangedEventArgs>)Delegate.Remove(current, handler);
        }
        while (Interlocked.CompareExchange(ref _stateChanged, updated, current) != current);
    }

    #endregion

    /// <summary>
    /// Gets the SDP service.
    /// </summary>
    /// <returns>The sdp service.</returns>
    protected virtual IAService GetOrOpenSdpService()
    {
        var (sdpService, openingState) = SdpServicesCache.GetOrAddSdpService(
            _currentConfig.NetworkId,
            CreateSdpService,
            GetServiceKey());

        // A cached service may carry a request to close once it opens; the flag is cleared so the
        // service about to be reused stays open after this open.
        if (sdpService.CloseSdpServiceAfterOpening)
        {
            _logger.Info("Found AService with CloseSdpServiceAfterOpening = true, resetting");
            sdpService.CloseSdpServiceAfterOpening = false;
        }

        SdpServicesCache.SetOpeningService(_currentConfig.NetworkId, openingState);

        return sdpService;
    }

    #region Constructor

    /// <summary>
    /// Stores the collaborators only; no network work happens until ConnectAsync or a state change.
    /// The notifier is built from the same route collector that is kept as ConnectivityGuard.
    /// </summary>
    public VpnConnectionBase(
        SplitTunnelingManager splitTunnelingManager,
        INetworkRouter networkRouter,
        TrustedNetworkDetector trustedNetworkDetector,
        NetworkInformationProvider networkInformationProvider,
        ISdpChannel<SdpChannelState> sdpChannel,
        AnalyticsReporter eventReporter,
        SettingsProvider settingsProvider,
        RouteCollector routeCollector,
        INetworkInterfaceHelper networkInterfaceHelper,
        ProtocolPreferenceStore protocolPreferenceStore)
    {
        SetSdpChannel(sdpChannel);
        EventReporter = eventReporter;
        SdpChannelManager = splitTunnelingManager;
        RouteTable = networkRouter;
        _trustedNetworkDetector = trustedNetworkDetector;
        _networkInformationProvider = networkInformationProvider;
        _settingsProvider = settingsProvider;
        ConnectivityGuard = routeCollector;
        _notificationManager = new ConnectionNotifier(routeCollector);
        _networkInterfaceHelper = networkInterfaceHelper;
        _processHelper = protocolPreferenceStore;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Runs on the Connecting state and blocks for up to 30 seconds while waiting for the default
    /// adapter. If no adapter comes up, nothing is applied and only a warning is logged.
    /// </summary>
    private void OnInitializing()
    {
        var defaultAdapter = WaitForDefaultAdapter();
        if (defaultAdapter == null)
        {
            _logger.Warn("Failed waiting for default interface to startup");
            return;
        }

        try
        {
            // The blocker is applied to the physical default adapter only when split tunneling is
            // off; with split tunneling on, that adapter is left untouched.
            if (!GetCurrentConfig().SplitTunnelingEnabled)
            {
                GetSplitTunnelRouter().Apply(defaultAdapter);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error in OnInitalizing()");
        }
    }

    /// <summary>
    /// Passes the router's remote address and port together with the VPN gateway and interface
    /// index. Null rule arrays become empty arrays and a null gateway becomes IPAddress.None.
    /// Returns false without doing anything when no split tunneling manager was supplied.
    /// </summary>
    private async Task<bool> ConfigureRoutingAsync(VPNConfigBase cfg, IPAddress vpnGatewayAddress, int vpnInterfaceIndex)
    {
        if (SdpChannelManager == null)
        {
            return false;
        }

        return await SdpChannelManager.ConfigureAsync(
            RouteTable.RemoteAddress(),
            vpnGatewayAddress ?? IPAddress.None,
            RouteTable.Port(),
            vpnInterfaceIndex,
            new RoutingOptions
            {
                SplitTunneling = new SplitTunnelingSettings
                {
                    Enabled = cfg.SplitTunnelingEnabled,
                    Rules = new SplitTunnelingRules
                    {
                        Destinations = cfg.SplitTunnelingDestinations ?? Array.Empty<string>(),
                        Fqdns = cfg.SplitTunnelingFQDNs ?? Array.Empty<string>(),
                        UpdatableObjects = cfg.SplitTunnelingUpdatableObjects ?? Array.Empty<string>(),
                        CidrExceptions = cfg.SplitTunnelingCidrExceptions ?? Array.Empty<string>(),
                        ExclusionMode = cfg.SplitTunnelingExclusionMode
                    }
                }
            });
    }

    /// <summary>
    /// Ensures the VPN interface has the lowest metric so its routes win. For example, with a VPN
    /// metric of 5 and an up Ethernet adapter at metric 3, the adapter is set to 8 and its original
    /// 3 is recorded for RevertMetrics. Interfaces whose metric is already above the VPN's, or
    /// whose index cannot be read, are left alone.
    /// </summary>
    private void CheckAndFixMetrics()
    {
        _logger.Info("CheckAndFixMetrics for " + GetCurrentConfig().DisplayName);
        var vpnInterface = GetVpnNetworkInterface();
        SetMetricOverrides(new List<InterfaceMetric>());

        // If the VPN interface index cannot be obtained, no metrics are changed and the override
        // list stays empty.
        if (!NetworkInterfaceHelper.TryGetNetworkInterfaceIndex(vpnInterface, out int vpnIndex))
        {
            return;
        }

        uint vpnMetric = IpRouteHelper.GetInterfaceMetric((uint)vpnIndex);
        foreach (var nic in _networkInterfaceHelper.GetAllInterfaces())
        {
            if (!nic.Id.Equals(vpnInterface.Id)
                && nic.OperationalStatus == OperationalStatus.Up
                && NetworkInterfaceHelper.TryGetNetworkInterfaceIndex(nic, out int index))
            {
                uint metric = IpRouteHelper.GetInterfaceMetric((uint)index);
                if (metric <= vpnMetric)
                {
                    _logger.Warn($"Interface \"{nic.Name}\" has metric: {metric} <= {vpnMetric}");
                    _networkInterfaceHelper.SetInterfaceMetric(nic.Name, vpnMetric + metric);
                    GetMetricOverrides().Add(new InterfaceMetric { InterfaceName = nic.Name, Metric = metric });
                }
            }
        }
    }

    /// <summary>
    /// Restores each recorded interface to its saved metric, then empties the list so a second
    /// Disconnected does not apply the restore again.
    /// </summary>
    private void RevertMetrics()
    {
        if (GetMetricOverrides()?.Count > 0)
        {
            foreach (var interfaceMetric in GetMetricOverrides())
            {
                _networkInterfaceHelper.SetInterfaceMetric(interfaceMetric.InterfaceName, interfaceMetric.Metric);
            }
            SetMetricOverrides(new List<InterfaceMetric>());
        }
    }

    /// <summary>
    /// A non-null error means the SDP side closed the service with a failure and is reported as
    /// SdpcNotConnected; a null error is reported as a background cancel.
    /// </summary>
    private void OnSdpServiceClosed(object sender, ServiceConnectionError error)
    {
        if (error != null)
        {
            GetConnectionCallback().OnConnectionError(ConnectionErrorType.SdpcNotConnected);
            return;
        }
        GetConnectionCallback().OnConnectionError(ConnectionErrorType.BackgroundCancel);
    }

    /// <summary>
    /// Each probe runs on the thread pool with a 3-second wait, and a timeout counts as failure
    /// while the probe keeps running. Results: if the first probe succeeds, the method returns
    /// true. If the first probe fails and the port 443 probe succeeds, it returns false. If both
    /// fail, it returns true. IsRestrictedConnection inverts this, so only the second case counts
    /// as restricted.
    /// </summary>
    private bool RunHealthChecks()
    {
        var healthCheckEvent = ReportingEvent.BuildEvent("health_check", "health_check");
        string result = null;
        bool passed = Task.Run(() => { result = EventReporter.ReportAndWait(healthCheckEvent); }).Wait(TimeSpan.FromSeconds(3))
                      && result == "Success";

        if (!passed)
        {
            _logger.Warn("YarkonHealthCheck high port failed or timed out after 3 seconds.");
            var healthCheckEvent443 = ReportingEvent.BuildEvent("health_check_443", "health_check_443");
            string result443 = null;
            bool completed = Task.Run(() => { result443 = EventReporter.ReportAndWait(healthCheckEvent443); }).Wait(TimeSpan.FromSeconds(3));
            _logger.Info("Health check event standard 443 port result: " + result443);
            if (completed && result443 == "Success")
            {
                return false;
            }
            return true;
        }

        _logger.Info("Health check event result: " + result);
        return true;
    }

    /// <summary>
    /// Errors are logged, not thrown. The wait for adapter identification ends when the given
    /// source is cancelled, either by its 5-minute timeout, by DisconnectVpn or by the next
    /// Connected.
    /// </summary>
    private async Task SetNetworkCategoryPrivateAsync(CancellationTokenSource cts)
    {
        var vpnInterface = GetVpnNetworkInterface();
        if (vpnInterface == null)
        {
            _logger.Warn(GetCurrentConfig().DisplayName + " - Could not set network category to Private due to VPN network interface not being found.");
            return;
        }

        try
        {
            using var categoryManager = new NetworkCategoryManager();
            bool success;
            if (categoryManager.IsAdapterIdentified(vpnInterface.Id))
            {
                _logger.Info(GetCurrentConfig().DisplayName + " - Adapter identified, setting network category to Private.");
                success = categoryManager.SetCategory(NetworkListInterop.NetworkCategory.Private, vpnInterface.Id);
            }
            else
            {
                _logger.Info(GetCurrentConfig().DisplayName + " - Adapter not identified, waiting for identification...");
                success = await categoryManager.WaitAndSetCategoryAsync(vpnInterface, NetworkListInterop.NetworkCategory.Private, cts.Token);
            }

            if (success)
            {
                _logger.Info(GetCurrentConfig().DisplayName + " - Network category was set to private successfully");
            }
            else
            {
                _logger.Warn(GetCurrentConfig().DisplayName + " - Failed to set network category to Private.");
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, GetCurrentConfig().DisplayName + " - Failed to set network category to Private");
        }
    }

    /// <summary>
    /// Sets the dns suffixes.
    /// </summary>
    /// <param name="suffixesList">The suffixes list.</param>
    /// <returns>The previous suffix search order.</returns>
    private string[] ApplyDnsSuffixes(string[] suffixesList)
    {
        // ToArray copies the input, so reordering with MoveToFront never changes the config's own
        // suffix array.
        suffixesList = suffixesList.ToArray();
        string primaryDnsSuffix = IPGlobalProperties.GetIPGlobalProperties().DomainName;
        // Move the primary suffix to first place
        MoveToFront(suffixesList, suffix => suffix.Equals(primaryDnsSuffix, StringComparison.OrdinalIgnoreCase));
        // The order in effect before the change is read first and returned, so the caller can save
        // it for restoring on Disconnected.
        string[] prevDnsSuffixes = _networkInterfaceHelper.GetDnsSuffixSearchOrder();
        _networkInterfaceHelper.SetDnsSuffixSearchOrder(suffixesList);
        return prevDnsSuffixes;
    }

    /// <summary>
    /// Moves the first element that satisfies the predicate to the start of the array.
    /// </summary>
    /// <typeparam name="T">Elements type</typeparam>
    /// <param name="array">Array to be mutated</param>
    /// <param name="predicate">Predicate to satisfy</param>
    /// <returns>Whether an element was found.</returns>
    private static bool MoveToFront<T>(T[] array, Predicate<T> predicate)
    {
        if (array.Length == 0)
        {
            return false;
        }

        int index = Array.FindIndex(array, predicate);
        if (index == -1)
        {
            return false;
        }

        T item = array[index];
        Array.Copy(array, 0, array, 1, index);
        array[0] = item;
        return true;
    }

    /// <summary>
    /// Sends three pings to the current gateway IP and logs the average round trip. For example,
    /// 20, 30 and 40 ms give 90/3 = 30 ms. The result is only logged. An invalid or null gateway
    /// makes Ping.Send throw, and the loop catches that.
    /// </summary>
    private void MeasureLatency()
    {
        long totalLatency = 0;
        long replies = 0;
        for (int i = 0; i < 3; i++)
        {
            var reply = new Ping().Send(GetGatewayIp());
            if (reply != null)
            {
                totalLatency += reply.RoundtripTime;
                replies++;
            }
        }

        if (replies > 0)
        {
            totalLatency /= replies;
            _logger.Trace($"ping latency to {GetGatewayIp()} after {replies} attempts: {totalLatency}ms");
        }
    }

    /// <summary>
    /// Opens the sdp service.
    /// </summary>
    /// <returns></returns>
    private async Task<bool> OpenSdpServiceAsync()
    {
        // Waits only 1 ms, so a concurrent second open is rejected immediately instead of queuing
        // behind the first.
        if (!LockObj.Wait(1))
        {
            _logger.Warn("Duplicate attempt to call service.open, exiting");
            return false;
        }

        try
        {
            // RunContinuationsAsynchronously keeps TrySetResult in OnSdpServiceOpened2 from
            // running this method's continuation inline on the SDP callback thread.
            SdpServiceOpenTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var cts = new CancellationTokenSource();

            // Cancellation or a fault of the open wait also cancels the channel waits below, so a
            // disconnect during the channel wait stops this method early.
            SdpServiceOpenTcs.Task.ContinueWith(t => cts.Cancel(), TaskContinuationOptions.OnlyOnCanceled);
            SdpServiceOpenTcs.Task.ContinueWith(t => cts.Cancel(), TaskContinuationOptions.OnlyOnFaulted);

            if (!await GetSdpChannel().WhenOpenedAndCanSend(cts.Token))
            {
                _logger.Info("Cannot open sdp service - channel is not open");
                return false;
            }

            _logger.Trace($"{_currentConfig.DisplayName} continues OpenSdpServiceAsync on SDP channel opened");
            // Closes any service left from a previous attempt before opening a new one. The
            // channel is then checked again because cleanup can close it.
            CleanupSdpService(_currentConfig);

            if (!await GetSdpChannel().WhenOpened(cts.Token))
            {
                _logger.Info("Cannot open sdp service - channel closed during cleanup");
                return false;
            }

            // Catches a CancelSdpOpenWait that happened during cleanup, before any new service is
            // opened.
            if (cts.IsCancellationRequested)
            {
                _logger.Info("SdpServiceOpenTcs was cancelled, skipping Open");
                return false;
            }

            var sdpService = GetOrOpenSdpService();

            // Removing before adding keeps exactly one subscription when a cached service is
            // reused across attempts.
            sdpService.Opened -= OnSdpServiceOpened2;
            sdpService.Opened += OnSdpServiceOpened2;

            sdpService.ClosedBySdpc -= OnSdpServiceClosed;
            sdpService.ClosedBySdpc += OnSdpServiceClosed;

            // The domain name is passed only for public-network configs; otherwise Open gets null.
            await sdpService.Open(IsPublicNetworkConfig() ? _currentConfig.DomainName : null);
            try
            {
                // Suspends until OnSdpServiceOpened2 sets the result or CancelSdpOpenWait cancels
                // the wait, in which case awaiting throws TaskCanceledException.
                await SdpServiceOpenTcs.Task;
            }
            finally
            {
                // On a cancelled or faulted wait, the half-opened service is closed and
                // unsubscribed before the exception leaves this method.
                if (!SdpServiceOpenTcs.Task.IsCompletedSuccessfully)
                {
                    _logger.Info("SdpServiceOpenTcs was cancelled, cleaning up...");
                    CleanupSdpService(_currentConfig);
                }
            }
            return true;
        }
        finally
        {
            // Released on every exit path after a successful Wait(1), including the early false
            // returns and exceptions.
            LockObj.Release();
        }
    }

    /// <summary>
    /// Runs in the background from OnConnectingAsync before a tunnel exists, so it passes
    /// IPAddress.None and interface index -1 instead of a VPN gateway and interface.
    /// WaitForRoutingUpdateAsync awaits it later through the routing update task.
    /// </summary>
    private async Task StartSplitTunnelingExcludeAsync()
    {
        _logger.Info($"Starting split-tunneling because of OnConnecting and exclusionMode={GetCurrentConfig().SplitTunnelingExclusionMode}");
        EventReporter.Report(ReportingEventV2.BuildNetworkSplitExcludeStartEvent(DateTime.UtcNow));
        SetSplitExcludeApplied(await ConfigureRoutingAsync(GetCurrentConfig(), IPAddress.None, -1));
        // Runs whether or not routing succeeded; the end or failed event is chosen afterwards from
        // the stored result.
        ConnectivityGuard.Collect(true, null);

        if (IsSplitExcludeApplied())
        {
            EventReporter.Report(ReportingEventV2.BuildNetworkSplitExcludeEndEvent(DateTime.UtcNow));
        }
        else
        {
            EventReporter.Report(ReportingEventV2.BuildNetworkSplitExcludeFailedEvent(DateTime.UtcNow,
                ErrorExtractor.Get(ConnectionError.Undefined)));
        }
    }

    /// <summary>
    /// Matches the ContinueWith signature; the completed delay task passed in is ignored.
    /// </summary>
    private Task StartLatencyMeasurement(Task t)
    {
        return Task.Run(MeasureLatencyLoop);
    }

    /// <summary>
    /// Runs until the latency source is cancelled on Disconnected.
    /// </summary>
    private void MeasureLatencyLoop()
    {
        while (!_latencyCancellation.IsCancellationRequested)
        {
            try
            {
                MeasureLatency();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error measuring latency: " + ex.Message);
            }
            // The interval is in seconds and falls back to 600 when the app config is missing or
            // gives zero or a negative value.
            var pollingInterval = WebApi.AppConfig?.LatencyMeasurementPollingInterval ?? 0;
            if (pollingInterval <= 0)
                pollingInterval = 600;

            // Waiting on the token's wait handle lets a cancellation end the sleep at once rather
            // than after the full interval.
            _latencyCancellation.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(pollingInterval));
        }
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Stores the result so IsRestrictedNetwork and GetConnectionInfo can read it later. It blocks
    /// for up to 6 seconds across the two probes.
    /// </summary>
    public bool IsRestrictedConnection()
    {
        bool isRestricted = !RunHealthChecks();
        _logger.Info($"Is restricted connection: {isRestricted}");
        _isRestrictedConnectionEnabled = isRestricted;
        return isRestricted;
    }

    /// <summary>
    /// Request to connect to VPN with the loaded configuration.
    /// </summary>
    /// <returns>A <see cref="Task{ConnectionErrorType}"/> representing the asynchronous operation.</returns>
    public async Task<ConnectionErrorType> ConnectAsync(string networkId, bool? userTriggered)
    {
        try
        {
            _logger.Trace("Connecting to: " + networkId);
            // Clears any cancel flag left from an earlier attempt, so a stale Disconnect does not
            // abort this one.
            SetCancelled(false);
            BasicLogger.StartFlow("VPN CONNECT");

            // Get the VPN that was requested by it's network id
            TVpnConfig vpnConfig = default;

            try
            {
                lock (Connections)
                {
                    if (!Connections.TryGetValue(networkId, out vpnConfig))
                    {
                        BasicLogger.Error("VPN CONNECT", 1, $"Connect request failed, reason: connection with id {networkId} not found");
                        _logger.Info($"Can't connect - connection with id {networkId} not found");
                        throw ConnectionAttemptErrorCodeExtensions.ToException(ConnectionAttemptErrorCode.NoVpnConfigFound, null);
                    }

                    SetCurrentConfig(vpnConfig);
                    // A null userTriggered keeps the flag from the previous connect.
                    if (userTriggered.HasValue)
                    {
                        SetUserTriggered(userTriggered.Value);
                    }
                    // Captured at connect time and later reported in GetConnectionInfo.
                    SetInitiatedFromTrustedNetwork(_trustedNetworkDetector.IsTrustedNetwork());
                }

                // Checked after the config is selected, so a cancel that arrives before this point
                // stops the attempt before any routing or protocol work.
                if (IsCancelled())
                {
                    return ConnectionErrorType.BackgroundCancel;
                }

                await OnConnectingAsync();

                return await ConnectProtocolAsync();
            }
            catch (Exception ex)
            {
                EventReporter.Report(ReportingEvent.BuildNetworkEvent("network|connect_failure", networkId, "", null, null)
                    .WithException(ex, string.Empty, "Vpn connection error"));
                if (ex is not ConnectionAttemptException)
                {
                    BasicLogger.Error("VPN CONNECT", 1, $"Exception:{ex.Message}");
                    _logger.Error(ex);
                    throw ConnectionAttemptErrorCodeExtensions.ToException(ConnectionAttemptErrorCode.Undefined, ex);
                }
                throw;
            }
        }
        finally
        {
            BasicLogger.FinishFlow("VPN CONNECT");
        }
    }

    /// <summary>
    /// Request to disconnect VPN.
    /// </summary>
    /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
    public async Task DisconnectVpn(DisconnectVpnArgs args)
    {
        try
        {
            if (GetCurrentConfig() is VPNConfigBase config)
            {
                _logger.Trace("Disconnecting from: " + config.NetworkId);
                BasicLogger.StartFlow("VPN DISCONNECT");
                BasicLogger.Info("VPN DISCONNECT", 1, "Disconnect from network request");
                BasicLogger.Debug("VPN DISCONNECT", $"Disconnect reason: {args.disconnectReason} (userTriggered: {args.userTriggered})");

                _connectingCancellationTokenSource?.Cancel();

                OnDisconnecting();

                BasicLogger.Info("VPN DISCONNECT", 2, "VPN Disconnection initiated");
                BasicLogger.Debug("VPN DISCONNECT", $"Network Id: {GetCurrentConfig().NetworkId}; Gateway Ip: {GetGatewayIp()}; Protocol type: {GetProtocolType()}");

                await DisconnectProtocolAsync(null);
                RouteTable.Disconnect();

                // Only disconnects not triggered by the user produce the app-initiated event,
                // which carries the given reason.
                if (!args.userTriggered)
                {
                    EventReporter.Report(ReportingEvent.BuildNetworkEvent(
                        "network|disconnect_app_initiated",
                        GetCurrentConfig().NetworkId,
                        GetCurrentConfig().DisplayName,
                        $"{GetProtocolType()}",
                        args.disconnectReason));
                }

                CleanupSdpService(GetCurrentConfig());
                // Releases an OpenSdpServiceAsync that may still be waiting; without this it would
                // wait for an opened callback that no longer comes.
                CancelSdpOpenWait();
            }
            else
            {
                _logger.Info("CurrentConfig is null, skipping disconnect");
            }
        }
        catch (Exception ex)
        {
            BasicLogger.Error("VPN DISCONNECT", 1, $"Disconnect request failed, reason: {ex}");
            throw;
        }
        finally
        {
            BasicLogger.FinishFlow("VPN DISCONNECT");
        }
    }

    /// <summary>
    /// Clears the connection.
    /// </summary>
    public ValueTask RemoveConnectionAsync(string networkId)
    {
        lock (Connections)
        {
            Connections.Remove(networkId, out _);
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Determines whether the specified network identifier contains connection.
    /// </summary>
    /// <param name="networkId">The network identifier.</param>
    /// <returns>
    ///   <c>true</c> if the specified network identifier contains connection; otherwise, <c>false</c>.
    /// </returns>
    public Task<bool> HasConnectionAsync(string networkId)
    {
        lock (Connections)
        {
            return Task.FromResult(Connections.ContainsKey(networkId));
        }
    }

    /// <summary>
    /// Gets the connection information.
    /// </summary>
    /// <returns></returns>
    public VpnConnectionInfo GetConnectionInfo(string networkId)
    {
        lock (Connections)
        {
            if (networkId != null)
            {
                var vpnInterface = GetVpnNetworkInterface();
                var info = new VpnConnectionInfo
                {
                    NetworkId = networkId,
                    ConnectionState = GetConnectionCallback().CurrentConnectionState,
                    Duration = GetConnectionDuration(),
                    PrivateIp = vpnInterface == null ? null : NetworkInterfaceHelper.GetIpv4Address(vpnInterface)?.ToString(),
                    IsUserTriggered = IsUserTriggeredFlag(),
                    IsPublicNetwork = IsRestrictedNetwork(),
                    InitiatedFromTrustedNetwork = IsInitiatedFromTrustedNetwork(),
                };

                return info;
            }
            return null;
        }
    }

    /// <summary>
    /// Requests configuration that does not act as a trigger for connection switch.
    /// </summary>
    /// <param name="config">Configuration to request.</param>
    public void ApplyConfiguration(VPNConfigBase config)
    {
        UpdateConnection((TVpnConfig)config);
    }

    /// <summary>
    /// Determines whether split tunneling include mode has FQDNs.
    /// </summary>
    /// <returns></returns>
    public bool HasSplitTunnelingFqdns()
    {
        return GetCurrentConfig().SplitTunnelingFQDNs.Any()
               && GetCurrentConfig().SplitTunnelingEnabled
               && !GetCurrentConfig().SplitTunnelingExclusionMode;
    }

    /// <summary>
    /// Determines whether split tunneling include mode has updatable objects.
    /// </summary>
    /// <returns></returns>
    public bool HasSplitTunnelingUpdatableObjects()
    {
        // Unlike the FQDN check, a null list is handled and returns false.
        if (GetCurrentConfig().SplitTunnelingUpdatableObjects is null)
            return false;

        return GetCurrentConfig().SplitTunnelingUpdatableObjects.Any()
               && GetCurrentConfig().SplitTunnelingEnabled
               && !GetCurrentConfig().SplitTunnelingExclusionMode;
    }

    /// <summary>
    /// Gets the subnet and netmask.
    /// </summary>
    /// <param name="cidr">The cidr.</param>
    /// <returns></returns>
    public (IPAddress subnet, IPAddress netmask) ParseSubnet(string cidr)
    {
        try
        {
            // Split the subnet and prefix length
            var parts = cidr.Split('/');
            var subnet = IPAddress.Parse(parts[0]);

            var prefixLength = int.Parse(parts[1]);
            var netmask = _networkInterfaceHelper.NetmaskValueToIPAddress(prefixLength);
            return (subnet, netmask);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error in GetSubnetAndNetmask : " + ex.Message);
            return (null, null);
        }
    }

    public void SetConnectedAt(DateTime value)
    {
        connectedAt = value;
    }

    /// <summary>
    /// Measured from connectedAt, which OnStateChanged sets at the end of each Connected. Returns
    /// zero only while the callback reports Disconnected.
    /// </summary>
    public TimeSpan GetConnectionDuration()
    {
        if (GetConnectionCallback().CurrentConnectionState != VPNConnectionState.Disconnected)
        {
            return DateTime.Now.Subtract(connectedAt);
        }
        return TimeSpan.Zero;
    }

    #endregion

    #region Protected Methods

    /// <summary>
    /// Processes the connection.
    /// </summary>
    /// <param name="desiredConfig">The desired config.</param>
    /// <returns></returns>
    protected ProcessConnectionResult UpdateConnection(TVpnConfig desiredConfig)
    {
        lock (Connections)
        {
            if (Connections.TryGetValue(desiredConfig.NetworkId, out TVpnConfig existingConfig))
            {
                _logger.Trace("Updating connection: " + existingConfig.DisplayName);
                // Only the dictionary entry is replaced; the current config reference still points
                // at the old object until the next ConnectAsync.
                Connections[desiredConfig.NetworkId] = desiredConfig;

                return (GetCurrentConfig()?.NetworkId == desiredConfig.NetworkId
                    && existingConfig.IsReconnectNeeded(desiredConfig))
                        ? ProcessConnectionResult.RestartRequested
                        : ProcessConnectionResult.ParamsWereUpdated;
            }

            _logger.Trace("Adding new connection: " + desiredConfig.NetworkId);
            Connections[desiredConfig.NetworkId] = desiredConfig;
            return ProcessConnectionResult.ConnectionWasAdded;
        }
    }

    /// <summary>
    /// Makes the SDP service records resolvable.
    /// </summary>
    /// <param name="currentConfig">Current config.</param>
    /// <param name="gatewayIp">Gateway address used for this sdp service.</param>
    protected virtual void ApplyDnsResolutionRules(TVpnConfig currentConfig, string gatewayIp)
    {
        var dnsRule = NetworkFilterRules.CreateDnsRule(null, 53, "P81NetworkResolution");
        dnsRule.SetAddressFamily(NfAddressFamily.InterNetworkV6);

        List<INfRule> rules = new List<INfRule> { dnsRule };

        if (!string.IsNullOrEmpty(gatewayIp) && IPAddress.TryParse(gatewayIp, out IPAddress ipp))
        {
            rules.Add(NetworkFilterRules.CreateDomainRule(currentConfig.DomainName, ipp, "P81NetworkResolution"));
            rules.Add(NetworkFilterRules.CreateAddressRule(ipp, 0, "P81NetworkResolution", null,
                NfRuleLayerLevel.Application, NfRuleDirection.Outbound));
        }
        NetworkFilterRules.ApplyRules(rules, true);
    }

    /// <summary>
    /// Runs before the protocol connects.
    /// </summary>
    protected virtual async Task OnConnectingAsync()
    {
        if (GetCurrentConfig().SplitTunnelingEnabled && GetCurrentConfig().SplitTunnelingExclusionMode)
        {
            SetRoutingUpdateTask(Task.Run(StartSplitTunnelingExcludeAsync));
        }
    }

    /// <summary>
    /// Runs when a disconnect is requested, before the protocol disconnects.
    /// </summary>
    protected virtual void OnDisconnecting()
    {
    }

    /// <summary>
    /// Returns false without touching routes when the CIDR cannot be parsed.
    /// </summary>
    protected bool AddSubnetRoute(string cidr, int? metric = default)
    {
        var res = false;
        var routeHelper = new IpRouteHelper();
        var (subnet, netmask) = ParseSubnet(cidr);
        if (subnet != null && netmask != null)
        {
            res = routeHelper.AddRoute(subnet, netmask, metric);
        }
        return res;
    }

    /// <summary>
    /// SpinUntil polls the helper until the default adapter reports Up or 30 seconds pass. An
    /// adapter that exists but never comes up gives null.
    /// </summary>
    protected virtual NetworkInterface WaitForDefaultAdapter()
    {
        const int TIMEOUT = 30;
        NetworkInterface defaultAdapter = null;
        bool networkInterface = SpinWait.SpinUntil(() =>
        {
            defaultAdapter = _networkInterfaceHelper.GetDefaultNetworkAdapter();
            return defaultAdapter?.OperationalStatus == OperationalStatus.Up;
        }, TimeSpan.FromSeconds(TIMEOUT));

        return networkInterface ? defaultAdapter : null;
    }

    /// <summary>
    /// Cleanup runs on the thread pool and its exceptions are only logged, so the failure event is
    /// always reported afterwards. The event reads the current config again and does not use the
    /// captured one.
    /// </summary>
    protected async Task OnConnectionErrorAsync(ConnectionErrorType errorType)
    {
        var currentConfig = GetCurrentConfig();
        await Task.Run(() =>
        {
            try
            {
                CleanupSdpService(currentConfig);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unexpected exception in OnConnectionError");
            }
        });

        EventReporter.Report(ReportingEvent.BuildNetworkEvent(
                    "network|connect_failure",
                    GetCurrentConfig().NetworkId,
                    GetCurrentConfig().NetworkName,
                    GetCurrentConfig().Protocol,
                    null)
                .WithErrorAndCallStack(errorType.ToString(), "OnConnectionError", Environment.StackTrace, "Vpn connection error"));
    }

    /// <summary>
    /// The order matters: the per-state setup in the switch runs first, then the routing handler,
    /// then HandleStateChanged, then subscribers. connectedAt is set last, so durations read by
    /// handlers during Connected still count from the previous connect.
    /// </summary>
    protected virtual void OnStateChanged(VPNConnectionState state)
    {
        _logger.Debug($"OnStateChanged({state})");
        switch (state)
        {
            case VPNConnectionState.Connecting:
                // Blocks the caller for up to 30 seconds while waiting for the default adapter.
                OnInitializing();
                break;

            case VPNConnectionState.Connected:
                // A fresh source per connection, since Disconnected cancels the previous one and a
                // cancelled source cannot be reset.
                _latencyCancellation = new CancellationTokenSource();
                SetVpnInterface(GetVpnNetworkInterface());
                _vpnConnectTimeStopWatch.Start();

                if (GetGatewayIpOverride() != null)
                {
                    // IPAddress.Parse throws FormatException if the override is not a valid
                    // address.
                    _gatewayAddresses = new[] { IPAddress.Parse(GetGatewayIpOverride()) }.ToList();
                }
                else
                {
                    _gatewayAddresses = _networkInterfaceHelper.GetGatewayAddresses(GetVpnInterface(), System.Net.Sockets.AddressFamily.InterNetwork);
                }

                if (GetVpnInterface() != null)
                {
                    _logger.Info("Disable ipv6 for vpn interface: " + GetVpnInterface().Name + ", connection: " + GetCurrentConfig().NetworkId);
                    GetIpv6Toggle()?.Apply(GetVpnInterface());
                }
                else
                {
                    _logger.Info("Cannot disable ipv6 for vpn interface (no interface found for connection: " + GetCurrentConfig().NetworkId + ")");
                }

                // Startup timing is reported once per instance; awake timing is reported whenever
                // its stopwatch is still running.
                if (_isFirstConnection)
                {
                    _isFirstConnection = false;
                    ServiceTimers.StartupStopwatch.Stop();
                    double startupElapsed = ServiceTimers.StartupStopwatch.ElapsedMilliseconds;
                    EventReporter.Report(ReportingEvent.BuildStartupToConnectionTimeEvent(startupElapsed));
                }

                if (ServiceTimers.AwakeStopwatch.IsRunning)
                {
                    ServiceTimers.AwakeStopwatch.Stop();
                    double awakeElapsed = ServiceTimers.AwakeStopwatch.ElapsedMilliseconds;
                    EventReporter.Report(ReportingEvent.BuildAwakeToConnectTimeEvent(awakeElapsed));
                }

                // Latency polling starts 10 seconds after connecting and runs until Disconnected
                // cancels it.
                Task.Delay(TimeSpan.FromSeconds(10)).ContinueWith(StartLatencyMeasurement);
                break;

            case VPNConnectionState.Disconnected:
                // Reset after reporting, so the next connection measures from zero.
                if (_vpnConnectTimeStopWatch.IsRunning)
                {
                    _vpnConnectTimeStopWatch.Stop();
                    double connectedElapsed = _vpnConnectTimeStopWatch.ElapsedMilliseconds;
                    _vpnConnectTimeStopWatch.Reset();
                    EventReporter.Report(ReportingEvent.BuildConnectToDisconnectTimeEvent(connectedElapsed));
                }
                _latencyCancellation?.Cancel();
                break;
        }

        // Async void: it runs synchronously up to its first await, and any later work can finish
        // after HandleStateChanged and the event below.
        OnConnectionStateChangedAsync(state);
        HandleStateChanged(state);

        _stateChanged?.Invoke(this, new VpnStateChangedEventArgs { State = state });

        if (state == VPNConnectionState.Connected)
        {
            connectedAt = DateTime.Now;
        }
    }

    protected void NotifyGatewayChanged(IPAddress address)
    {
        GetGatewayChanged()?.Invoke(new GatewayChangedArgs(address));
    }

    /// <summary>
    /// Waits for any running SDP open to finish, then releases the semaphore at once. It returns
    /// true whether or not the semaphore was obtained within the timeout, and false only when the
    /// wait throws.
    /// </summary>
    protected bool WaitForSdpLock(TimeSpan timeout)
    {
        try
        {
            if (LockObj.Wait(timeout))
            {
                LockObj.Release();
            }
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed waiting for an sdp service open lock");
        }
        return false;
    }

    /// <summary>
    /// Opens the sdp service and waits for it.
    /// </summary>
    /// <returns></returns>
    protected bool WaitForSdpService()
    {
        bool result;
        try
        {
            _logger.Info(GetCurrentConfig().DisplayName + " waiting on SDP service " + GetHashCode());
            result = OpenSdpServiceAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Exception while opening Sdp Service.");
            result = false;
        }

        _logger.Info($"{GetCurrentConfig().DisplayName} completed wait SDP service. Opened={result} . {GetHashCode()}");
        return result;
    }

    /// <summary>
    /// Awaits the exclusion-mode routing task once and clears it, so later calls return at once.
    /// Always returns true; an exception from the routing task propagates to the caller.
    /// </summary>
    protected async Task<bool> WaitForRoutingUpdateAsync()
    {
        if (GetRoutingUpdateTask() != null)
        {
            await GetRoutingUpdateTask();
            _logger.Info("Completed routing table update.");
            SetRoutingUpdateTask(null);
        }
        return true;
    }

    /// <summary>
    /// Cancels the wait for the SDP service opening.
    /// </summary>
    protected void CancelSdpOpenWait()
    {
        // Read once into a local so the null check and the cancel use the same instance.
        var tcs = SdpServiceOpenTcs;
        if (tcs == null)
        {
            return;
        }

        // Returns false when the wait already finished, for example after the service opened.
        bool canceled = tcs.TrySetCanceled();
        _logger.Info($"Cancelling SdpService open wait. Canceled={canceled}");
    }

    /// <summary>
    /// Clears opening service if it's still the same one
    /// </summary>
    /// <param name="networkId">The network ID of the service to clear</param>
    /// <param name="service">The service to compare to the one in cache</param>
    protected virtual void ClearOpeningService(string networkId, IAService service)
    {
        // The cast throws for a service of another type; that exception, like any other from the
        // cache, is only logged.
        try
        {
            SdpServicesCache.ClearOpeningServiceIfMatches(networkId, (AService)service);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Unexpected exception while clearing opening service.");
        }
    }

    /// <summary>
    /// Called when SDP service is opened.
    /// </summary>
    /// <param name="sender">The service.</param>
    /// <param name="args">The service target.</param>
    protected virtual void OnSdpServiceOpened2(object sender, ServiceConnectionState args)
    {
        _logger.Debug("OnSdpServiceOpened()");

        var sessionSecret = GetSdpChannel().Connection.SessionSecret;

        _logger.Debug($"Connection = 0x{GetSdpChannel().Connection.GetHashCode():X8}");

        SetGatewayIp(args?.IpAddress);
        SetGatewayRegionName(args?.ServiceConnection?.GatewayRegion?.Name);
        SetGatewayRegionCountryCode(args?.ServiceConnection?.GatewayRegion?.CountryCode);
        SetGatewayPublicIp(args?.ServiceConnection?.GatewayPublicIp);
        SetGatewayDns(args?.ServiceConnection?.GatewayDNS);
        _defaultPort = args?.ServiceConnection?.Port ?? _defaultPort;
        _protocol = args?.ServiceConnection?.Protocol ?? _protocol;

        _logger.Info($"Updated ServiceConnection port {_defaultPort} and protocol {_protocol} from OnSdpServiceConnectionUpdate");

        // The username comes from the service connection's access key when present, otherwise from
        // the session secret.
        GetCurrentConfig().VpnUsername =
            args?.ServiceConnection?.AccessKey ?? sessionSecret?.AccessKey;

        // The password is only overwritten when the session has a secret key; otherwise the config
        // keeps its earlier value.
        if (sessionSecret?.SecretKey is { } secret)
        {
            GetCurrentConfig().VpnPassword = secret;
        }

        ApplyDnsResolutionRules(GetCurrentConfig(), GetGatewayIp());

        // TrySetResult does nothing if the wait was already cancelled, so a late open after a
        // disconnect does not revive the attempt.
        SdpServiceOpenTcs.TrySetResult();

        _logger.Trace($"{GetCurrentConfig().DisplayName} OnSdpServiceOpened ({GetGatewayIp()}, {GetCurrentConfig().VpnUsername})");
    }

    #endregion

    #region Internal Methods

    /// <summary>
    /// Gets the physical adapter index from the IPv4 routing table.
    /// </summary>
    /// <returns></returns>
    internal int GetPhysicalInterfaceIndex()
    {
        int tablePhysicalIndex = _networkInterfaceHelper.GetDefaultAdapterInformation().Item3;
        _logger.Info($"Physical interface index: {tablePhysicalIndex}");
        if (tablePhysicalIndex == -1)
        {
            ConnectivityGuard.Collect(true, null);
        }

        return tablePhysicalIndex;
    }

    /// <summary>
    /// Falls back to IPAddress.None and triggers a route collection when the default adapter has no
    /// gateway.
    /// </summary>
    internal IPAddress GetPhysicalGatewayAddress()
    {
        var adapterInformation = _networkInterfaceHelper.GetDefaultAdapterInformation();
        if (adapterInformation.Item1 != null)
        {
            _logger.Info($"Physical gateway address: {adapterInformation.Item1}");

            return adapterInformation.Item1;
        }
        _logger.Info("Failed to retrieve physical gateway address.");
        ConnectivityGuard.Collect(true, null);
        return IPAddress.None;
    }

    /// <summary>
    /// Handles the connection state change for split tunneling and routing.
    /// </summary>
    /// <param name="newState">The state.</param>
    internal async void OnConnectionStateChangedAsync(VPNConnectionState newState)
    {
        _logger.Info("OnConnectionStateChanged: {0} {1}", GetCurrentConfig().DisplayName, newState);

        switch (newState)
        {
            case VPNConnectionState.Connected:
            {
                if (GetCurrentConfig().SplitTunnelingEnabled && !GetCurrentConfig().SplitTunnelingExclusionMode)
                {
                    _logger.Info($"Starting split-tunneling because of {newState} state and exclusionMode={GetCurrentConfig().SplitTunnelingExclusionMode}");
                    // Takes the first gateway that is neither Any nor None, and falls back to Any
                    // when none qualifies, which only logs a warning.
                    var gatewayAddress = GetGatewayAddresses().FirstOrDefault(ip => !ip.IsAnyOf(IPAddress.Any, IPAddress.None), IPAddress.Any);
                    if (Equals(gatewayAddress, IPAddress.Any))
                    {
                        _logger.Warn($"ST: VPN gateway IP address is equal to {IPAddress.Any}. SplitTunneling may malfunction.");
                    }
                    EventReporter.Report(ReportingEventV2.BuildNetworkSplitIncludeStartEvent(DateTime.UtcNow));
                    var includeResult =
                        await ConfigureRoutingAsync(GetCurrentConfig(), gatewayAddress,
                            GetVpnNetworkInterface()?.GetIPProperties()?.GetIPv4Properties()?.Index ?? -1);
                    if (includeResult)
                    {
                        EventReporter.Report(ReportingEventV2.BuildNetworkSplitIncludeEndEvent(DateTime.UtcNow));
                    }
                    else
                    {
                        EventReporter.Report(ReportingEventV2.BuildNetworkSplitIncludeFailedEvent(DateTime.UtcNow,
                            ErrorExtractor.Get(ConnectionError.Undefined)));
                    }
                }

                // The previous category task is cancelled before its source is replaced, so at
                // most one such task keeps waiting.
                _connectingCancellationTokenSource?.Cancel();
                var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
                // Passing the token to Task.Run also prevents the task from starting if the
                // 5-minute timeout has already expired.
                _ = Task.Run(() => SetNetworkCategoryPrivateAsync(cts), cts.Token);
                _connectingCancellationTokenSource = cts;

                ConnectivityGuard.Collect(true, null);
            }
                break;

            case VPNConnectionState.Reconnecting:
            {
                if (GetCurrentConfig().SplitTunnelingEnabled && !GetCurrentConfig().SplitTunnelingExclusionMode)
                {
                    _logger.Info($"Stopping split-tunneling because of {newState} state and exclusionMode={GetCurrentConfig().SplitTunnelingExclusionMode}");
                    if (SdpChannelManager != null)
                    {
                        await SdpChannelManager.StopAsync();
                    }
                }
            }
                break;

            case VPNConnectionState.Disconnected:
            {
                // Routing is stopped here in both modes, which also undoes exclusion-mode rules
                // set during connecting.
                if (SdpChannelManager != null)
                {
                    await SdpChannelManager.StopAsync();
                }
                GetSplitTunnelRouter().Revert();
                ConnectivityGuard.Collect(true, null);
            }
                break;

            default:
                break;
        }
    }

    /// <summary>
    /// Applies and reverts per-connection host changes. Connected notifies, fixes metrics, may mark
    /// a TCP connection restricted, and changes DNS suffixes. Disconnected restores metrics and
    /// suffixes and clears the restricted flag. Disconnecting and Disconnected remove the DNS
    /// resolution filter rules.
    /// </summary>
    internal void HandleStateChanged(VPNConnectionState state)
    {
        _logger.Trace(GetCurrentConfig().DisplayName + " state changed: " + state);

        if (state == VPNConnectionState.Connected)
        {
            // When a Disconnect cancelled the attempt, none of the Connected changes are made, so
            // Disconnected has nothing of this connection's to revert.
            if (IsCancelled())
            {
                _logger.Info($"|{GetCurrentConfig().NetworkId} ({GetCurrentConfig().DisplayName}) - skipping Connected state handling since the connection attempt has been canceled via Disconnect");
                return;
            }

            NetworkStateNotifier.NotifyConnected();
            CheckAndFixMetrics();

            // A TCP connection counts as restricted only when TCP is also the stored preferred
            // protocol.
            if (GetProtocolType() == ProtocolType.Tcp)
            {
                if (_processHelper?.GetPreferredProtocol() == ProtocolType.Tcp)
                {
                    _isRestrictedConnectionEnabled = true;
                }
            }

            // The nullable result is cast to bool, so a null settings provider throws
            // InvalidOperationException here.
            if ((bool)_settingsProvider?.GetSettings().DnsLeakFix)
            {
                // Regional suffixes take precedence; custom suffixes are used only when there are
                // no regional ones and custom DNS is enabled.
                var regionalSuffixes = GetCurrentConfig().CustomDnsSuffixesRegional;
                if (regionalSuffixes != null && regionalSuffixes.Length != 0)
                {
                    // The search order returned here is the one in effect before the change. It is
                    // kept so Disconnected can restore it; a reconnect's second Connected keeps the
                    // order saved first.
                    var previousOrder = ApplyDnsSuffixes(regionalSuffixes);
                    SetDnsSuffixSearchOrder(GetDnsSuffixSearchOrder() ?? previousOrder);
                }
                else if (GetCurrentConfig().CustomDnsEnabled && GetCurrentConfig().CustomDnsSuffixes.Length != 0)
                {
                    var previousOrder = ApplyDnsSuffixes(GetCurrentConfig().CustomDnsSuffixes);
                    SetDnsSuffixSearchOrder(GetDnsSuffixSearchOrder() ?? previousOrder);
                }
            }
        }

        if (state == VPNConnectionState.Disconnected)
        {
            RevertMetrics();
            // Restores the saved order and clears it, so a second Disconnected does not restore it
            // again.
            if (GetDnsSuffixSearchOrder() != null)
            {
                _networkInterfaceHelper.SetDnsSuffixSearchOrder(GetDnsSuffixSearchOrder());
                SetDnsSuffixSearchOrder(null);
            }
            _isRestrictedConnectionEnabled = false;
        }

        if (state.IsAnyOf(VPNConnectionState.Disconnecting, VPNConnectionState.Disconnected))
        {
            NetworkFilterRules.RemoveRules("P81NetworkResolution");
        }
    }

    /// <summary>
    /// Looks up the service cached under the config's network id and this subclass's service key.
    /// The domain name and gateway IP override are cleared even when no service is cached. A found
    /// service has its opening cancelled, its handlers detached so late callbacks do not reach this
    /// instance, and its service connection closed.
    /// </summary>
    internal void CleanupSdpService(TVpnConfig config)
    {
        var svcCache = SdpServicesCache.GetServiceOrDefault(
            config.NetworkId,
            GetServiceKey());

        var sdpService = svcCache.Item1;

        SetServiceDomainName(null);
        SetGatewayIpOverride(null);

        if (sdpService is not null)
        {
            _logger.Trace($"{config.DisplayName} sdpSvc cleanup.");

            sdpService.CancelOpening();
            sdpService.Opened -= OnSdpServiceOpened2;
            sdpService.ClosedBySdpc -= OnSdpServiceClosed;
            sdpService.Close(svcCache.Item2.ServiceConnection, false);
        }
        else
        {
            _logger.Trace($"{config.DisplayName} sdpSvc cleanup skipped (either this is new connection instance, or cleanup was already performed)");
        }
    }

    #endregion

    /// <summary>
    /// Finalizes an instance of the <see cref="VpnConnectionBase{TVpnConfig}"/> class.
    /// </summary>
    ~VpnConnectionBase()
    {
        SdpChannelManager?.Release();
    }

    /// <summary>
    /// Runs once per closed generic type, so each TVpnConfig type gets its own semaphore of count 1
    /// and its own logger.
    /// </summary>
    static VpnConnectionBase()
    {
        LockObj = new SemaphoreSlim(1);
        _logger = NLog.LogManager.GetCurrentClassLogger();
    }

    /// <summary>
    /// Records an interface's metric before CheckAndFixMetrics raised it, for RevertMetrics to
    /// restore.
    /// </summary>
    internal struct InterfaceMetric
    {
        public string InterfaceName;
        public uint Metric;
    }
}
