/*
 * Decides whether the machine is on a trusted network and reports changes to that verdict. A
 * network counts as trusted when a gateway's resolved hardware address matches a configured
 * wired-network MAC, or when one of the enabled trusted web servers answers. OS address-change
 * events, SetEnabled and SetWiredNetworkSettings all lead into OnNetworkAddressChangedHandler.
 * Under _lockObject, that handler checks the web servers and the router, publishes the verdict
 * through UpdateIsTrustedNetworkConnected, then calls ReportStatusAsync. RouterTrusted,
 * WebServersReachable and SwgDisabled are the shared state these steps write and read in that
 * order. Status goes out as JSON over the SDP channel, and is deferred until the channel's state
 * stream reports Open if it isn't open yet.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using Newtonsoft.Json;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Arp;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.EventReporters;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Sdp.Models;
using DorlaTor.Core.WebApiInterface;
using EventReportingService = DorlaTor.Core.InterProcessCommunication.IEventReportingSvc;

namespace App.TrustedNetworks;

public class TrustedNetworkMonitor
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Used only between BeginResolve and EndResolve inside CheckNetworkEnvironment.
    /// </summary>
    private readonly ArpResolver _resolver = new();
    /// <summary>
    /// Binary MACs parsed from the enabled entries of _enabledTrustedWiredNetworks, rebuilt by
    /// UpdateTrustedWiredNetworkMacAddressList and compared byte for byte with resolved gateway
    /// addresses.
    /// </summary>
    private readonly List<byte[]> _enabledPhysicalAddresses = [];
    /// <summary>
    /// The settings exactly as last passed to SetWiredNetworkSettings, disabled entries included;
    /// used for change detection and to look up Name and SwgEnabled for a matched MAC.
    /// </summary>
    private readonly List<TrustedWiredNetworkSetting> _enabledTrustedWiredNetworks = [];
    /// <summary>
    /// Lazy, so the channel is created on first use; a null Value is treated by
    /// SendTrustedStatusAsync as not initialized.
    /// </summary>
    private readonly Lazy<ISdpChannel<SdpChannelState>?>? _sdpChannelV1;
    /// <summary>
    /// Held while a send waits for the channel to open; SendTrustedStatusAsync disposes it before
    /// each attempt, so at most one deferred status is pending.
    /// </summary>
    private IDisposable? _sdpChannelStateSubscription;

    /// <summary>
    /// Replaced by reference in SetTrustedWebServers; read under the lock in UpdateWebServerTrust
    /// and without it elsewhere.
    /// </summary>
    private List<TrustedWebServer> _trustedWebServers = [];

    /// <summary>
    /// Per-adapter gateway resolution results from the last CheckNetworkEnvironment run, plus at
    /// most one set with a null interface for gateways not reported by any adapter.
    /// </summary>
    private readonly List<PhysicalAddressSet> _physicalAddressSets = [];
    /// <summary>
    /// Written only by UpdateIsTrustedNetworkConnected; its transitions drive the Connected and
    /// Disconnected events.
    /// </summary>
    private bool _isTrustedNetworkConnected;
    /// <summary>
    /// Adapter that carried the matched gateway; GetClientIp reads its IPv4 address while
    /// RouterTrusted is set.
    /// </summary>
    private NetworkInterface? _trustedRouterInterface;

    private bool _enabled;
    /// <summary>
    /// Serializes enable changes, settings changes, rechecks and OS events; it is taken
    /// re-entrantly, for example SetEnabled holds it while OnNetworkAddressChangedHandler and
    /// IsTrustedNetworkConnected lock it again.
    /// </summary>
    private object _lockObject = new();
    private ServerAvailabilityChecker? _serverAvailabilityChecker;
    private readonly EventReportingService? _eventReportingSvc;
    protected readonly EventSink EventReporter;
    /// <summary>
    /// When set, any gateway address with the same length as some configured MAC counts as trusted;
    /// at least one configured MAC is still required for the comparison to run.
    /// </summary>
    private bool _trustAnyRouter;
    /// <summary>
    /// True only when the matched router setting, or the web server that answered, is configured
    /// with SwgEnabled false.
    /// </summary>
    protected bool SwgDisabled;
    /// <summary>
    /// Dash-separated uppercase hex from BitConverter.ToString, e.g. "AA-BB-CC-DD-EE-FF";
    /// BuildNetworkStatus matches settings against this exact format.
    /// </summary>
    protected string? TrustedMacAddress;
    /// <summary>
    /// When true, CheckNetworkEnvironment returns at once and the router verdict from the earlier
    /// run is kept.
    /// </summary>
    protected bool WebServersReachable;
    /// <summary>
    /// Set at the end of CheckNetworkEnvironment; while true, UpdateWebServerTrust returns without
    /// probing.
    /// </summary>
    protected bool RouterTrusted;
    /// <summary>
    /// Assigned in ReportStatusAsync before the send is attempted, whatever the send's outcome, and
    /// compared by HasStatusChanged.
    /// </summary>
    protected NetworkStatusBase? LastNetworkStatus;
    /// <summary>
    /// Stored as the deferred Distinct() sequence returned for the last check, not as a
    /// materialized list.
    /// </summary>
    protected IEnumerable<IPAddress>? GatewayAddresses;
    private readonly SessionInfoProvider? _sessionInfoProvider;

    private event TrustedStatusChangedHandler? Connected;
    private event TrustedStatusChangedHandler? Disconnected;
    private event TrustedStatusChangedHandler? StatusChanged;

    /// <summary>
    /// swgDisabled carries the value of SwgDisabled at the moment the event is raised.
    /// </summary>
    public delegate void TrustedStatusChangedHandler(object sender, bool swgDisabled);

    /// <summary>
    /// Subscribes to OS address changes immediately, while _enabled is still false; the handler
    /// returns early until SetEnabled(true). StartNetworkMonitoring is virtual and called here, so
    /// an override runs before a derived constructor's body.
    /// </summary>
    public TrustedNetworkMonitor(EventLog eventLog, Lazy<ISdpChannel<SdpChannelState>?>? sdpChannel,
        SessionInfoProvider? sessionInfoProvider = null, ServerAvailabilityChecker? serverAvailabilityChecker = null,
        bool trustAnyRouter = false)
    {
        EventReporter = eventLog;
        _serverAvailabilityChecker = serverAvailabilityChecker;
        _sessionInfoProvider = sessionInfoProvider;
        _sdpChannelV1 = sdpChannel;
        StartNetworkMonitoring();
        _trustAnyRouter = trustAnyRouter;
    }

    public bool IsSwgDisabled() => SwgDisabled;

    public void AddConnectedHandler(TrustedStatusChangedHandler handler) => Connected += handler;

    public void RemoveConnectedHandler(TrustedStatusChangedHandler handler) => Connected -= handler;

    public void AddDisconnectedHandler(TrustedStatusChangedHandler handler) => Disconnected += handler;

    public void RemoveDisconnectedHandler(TrustedStatusChangedHandler handler) => Disconnected -= handler;

    public void AddStatusChangedHandler(TrustedStatusChangedHandler handler) => StatusChanged += handler;

    public void RemoveStatusChangedHandler(TrustedStatusChangedHandler handler) => StatusChanged -= handler;

    public bool IsEnabled()
    {
        lock (_lockObject)
            return _enabled;
    }

    /// <summary>
    /// Only a switch from disabled to enabled triggers an immediate recheck; disabling is handled
    /// entirely inside ApplyEnabledState.
    /// </summary>
    public void SetEnabled(bool value)
    {
        lock (_lockObject)
        {
            Logger.Debug($"Switching enabled from {_enabled} to {value}");
            if (ApplyEnabledState(value))
            {
                Logger.Info("Checking network environment");
                OnNetworkAddressChangedHandler(this, null);
            }
        }
    }

    /// <summary>
    /// Replaces the wired settings only when they differ in content or order (SequenceEqual with
    /// the element type's equality); null clears them. It then rebuilds the MAC list and rechecks,
    /// and the recheck does nothing while disabled.
    /// </summary>
    public void SetWiredNetworkSettings(TrustedWiredNetworkSetting[]? trustedWiredNetworkSettings)
    {
        lock (_lockObject)
        {
            // Example: the current list is empty and null is passed, so updated stays false and
            // the method returns without a recheck.
            var updated = false;
            if (trustedWiredNetworkSettings != null)
                updated = !_enabledTrustedWiredNetworks.SequenceEqual(trustedWiredNetworkSettings);
            else
                updated = _enabledTrustedWiredNetworks.Count > 0;

            if (!updated)
                return;

            _enabledTrustedWiredNetworks.Clear();

            if (trustedWiredNetworkSettings != null)
                _enabledTrustedWiredNetworks.AddRange(trustedWiredNetworkSettings);

            UpdateTrustedWiredNetworkMacAddressList();

            OnNetworkAddressChangedHandler(this, null);
        }
    }

    public bool IsTrustedNetworkConnected()
    {
        lock (_lockObject)
            return _isTrustedNetworkConnected;
    }

    /// <summary>
    /// Same-value updates raise nothing; events fire only on a false-to-true or true-to-false
    /// transition.
    /// </summary>
    private void UpdateIsTrustedNetworkConnected(bool value)
    {
        lock (_lockObject)
        {
            var savedConnValue = _isTrustedNetworkConnected;
            Logger.Info($"Initially connected to trusted network: {savedConnValue} New value: {value}");
            _isTrustedNetworkConnected = value;
            // Events are reported and handlers run on a pool thread, outside _lockObject. The task
            // reads _isTrustedNetworkConnected when it runs, not the value passed in.
            Task.Run(() =>
            {
                if (savedConnValue && !_isTrustedNetworkConnected)
                {
                    Logger.Debug("Invoking OnTrustedNetworkDisconnected event");
                    EventReporter.ReportEvent(ReportingEventV2.BuildNetworkStatusUntrustedStartSingleEvent(DateTime.UtcNow,
                        TrustedMacAddress, _sessionInfoProvider?.GetConnectionExpireClientIp()));
                    Disconnected?.Invoke(this, SwgDisabled);
                }
                if (!savedConnValue && _isTrustedNetworkConnected)
                {
                    Logger.Debug("Invoking OnTrustedNetworkConnected event");
                    // When no router MAC is known, "web_server" stands in as the identifier; the
                    // kind is "router" or "web_server" by RouterTrusted, and the last argument
                    // tells whether SWG is on.
                    EventReporter.ReportEvent(ReportingEvent.BuildOnpConnectedToEnvironment(TrustedMacAddress ?? "web_server", true, RouterTrusted ? "router" : "web_server", !SwgDisabled));
                    EventReporter.ReportEvent(ReportingEventV2.BuildNetworkStatusTrustedStartSingleEvent(DateTime.UtcNow, TrustedMacAddress, _sessionInfoProvider?.GetConnectionExpireClientIp()));
                    Connected?.Invoke(this, SwgDisabled);
                }
            });
        }
    }

    /// <summary>
    /// Runs the same steps as the address-change handler, but always probes web servers unless a
    /// router is trusted, and returns the resulting verdict. When disabled it returns false and, if
    /// SwgDisabled is set, tells StatusChanged listeners false without clearing SwgDisabled itself.
    /// </summary>
    public bool CheckTrustedNetworkEnvironment()
    {
        lock (_lockObject)
        {
            Logger.Info($"Trusted networks enabled: {_enabled}");
            if (_enabled)
            {
                CheckNetworkEnvironment();
                UpdateWebServerTrust();
                UpdateIsTrustedNetworkConnected(RouterTrusted || WebServersReachable);

                Logger.Info($"Manual recheck of network environment finished. Trusted: {IsTrustedNetworkConnected()}");
                // The task is discarded, so this caller neither waits for the send nor observes
                // its outcome.
                _ = ReportStatusAsync();

                return IsTrustedNetworkConnected();
            }

            if (IsSwgDisabled())
                RaiseStatusChanged(false);
            return false;
        }
    }

    /// <summary>
    /// A null status (trusted but no client IP found) is skipped and leaves LastNetworkStatus
    /// unchanged.
    /// </summary>
    public async Task ReportStatusAsync()
    {
        var currentStatus = BuildNetworkStatus();
        if (currentStatus == null)
        {
            Logger.Warn("Cannot send trusted network status because message was not constructed properly.");
            return;
        }
        if (HasStatusChanged(currentStatus))
        {
            Logger.Info("Trusted network status has changed, sending update.");
            LastNetworkStatus = currentStatus;
            await SendTrustedStatusAsync(currentStatus);
        }
        else
            Logger.Info("Trusted network status hasn't changed, skipping send.");
    }

    protected bool HasStatusChanged(NetworkStatusBase networkStatus)
    {
        if (LastNetworkStatus == null || LastNetworkStatus.IsTrusted != networkStatus.IsTrusted)
            return true;

        if (!networkStatus.IsTrusted)
            return false;

        if (networkStatus is TrustedNetworkStatus current && LastNetworkStatus is TrustedNetworkStatus last)
            return current.ClientIP != last.ClientIP || current.Name != last.Name || current.SwgEnabled != last.SwgEnabled;

        return false;
    }

    /// <summary>
    /// Copies the enabled servers under the lock, then blocks on the async probe race with
    /// GetAwaiter().GetResult(). Callers in this class still hold _lockObject while it runs. A
    /// change of SwgDisabled raises StatusChanged synchronously.
    /// </summary>
    public void UpdateWebServerTrust()
    {
        if (RouterTrusted)
            return;

        List<(string Server, bool SwgEnabled)> servers;
        lock (_lockObject)
        {
            servers = _trustedWebServers.Where(x => x.IsEnabled).Select(x => (x.WebServer, x.SwgEnabled)).ToList();
        }

        var result = CheckAllServersAsync(servers).GetAwaiter().GetResult();
        WebServersReachable = result.Enabled;
        var previousSwgDisabled = SwgDisabled;
        // Example: a result of (true, false) gives SwgDisabled true; (false, true) or (true, true)
        // gives false.
        SwgDisabled = result.Enabled && !result.SwgEnabled;
        if (previousSwgDisabled != SwgDisabled)
            RaiseStatusChanged(SwgDisabled);
    }

    /// <summary>
    /// Invoked synchronously on the caller's thread.
    /// </summary>
    public void RaiseStatusChanged(bool swgDisabled)
    {
        StatusChanged?.Invoke(this, swgDisabled);
    }

    /// <summary>
    /// Ignores every state but Open, then sends the status captured when the send was deferred.
    /// SendTrustedStatusAsync disposes the current subscription first, and the continuation
    /// disposes whatever subscription exists after a successful send.
    /// </summary>
    private void HandleInitialStateTask(SdpChannelState state, NetworkStatusBase? networkStatus)
    {
        if (state != SdpChannelState.Open)
            return;

        Logger.Info("SDP channel opened, sending trusted network status");
        SendTrustedStatusAsync(networkStatus).ContinueWith(t =>
        {
            if (t.Result)
            {
                // unsubscribe when send succeed
                _sdpChannelStateSubscription?.Dispose();
                _sdpChannelStateSubscription = null;
            }
        });
    }


    /// <summary>
    /// Probes one server. With a certificate configured and bypass off, it validates through
    /// _serverAvailabilityChecker; otherwise it runs a plain availability check with 5000 passed as
    /// the timeout. Every outcome, exceptions included, is reported with the elapsed time and which
    /// path ran. Exceptions are rethrown, and swgEnabled is passed through unchanged.
    /// </summary>
    private async Task<(bool Enabled, bool SwgEnabled)> TrustedHttpsServerAvailableAsync(string serverAddress, bool swgEnabled, CancellationToken token)
    {
        var startDate = DateTime.Now;

        // Looked up by address; with duplicate addresses the first entry in list order supplies
        // the settings.
        var thisWebServer = _trustedWebServers.FirstOrDefault(x => x.WebServer == serverAddress);

        Logger.Debug($"Checking https server availability: Name:{thisWebServer.Name} Enabled:{thisWebServer.IsEnabled} Bypass cert:{thisWebServer.BypassCertificate} Cert empty:{string.IsNullOrEmpty(thisWebServer.Certificate)}");

        // The certificate path needs BypassCertificate false and a non-empty Certificate; anything
        // else uses the plain check.
        if (thisWebServer is { BypassCertificate: false, Certificate: not null } && !string.IsNullOrEmpty(thisWebServer.Certificate))
        {
            try
            {
                var result = await _serverAvailabilityChecker.IsValidAsync(thisWebServer.WebServer, token);
                Logger.Info($"Https server certification validation result: {result}");
                ReportServerEvent(startDate, serverAddress, result, true);
                return (result, swgEnabled);
            }
            catch (Exception ex)
            {
                Logger.Debug($"Exception during https server's certificate validation: {ex.Message}");
                ReportServerEvent(startDate, serverAddress, false, true);
                throw;
            }
        }

        try
        {
            var smbApiClient = WebApi.NewSmbWebApiClient(_eventReportingSvc);
            RequestOptions? responseOption = null;
            var result = smbApiClient.IsWebServerAvailable(serverAddress, 5000, token, ref responseOption);
            ReportServerEvent(startDate, serverAddress, result, false);
            Logger.Info($"Https server availability (without cert) result: {result}.");
            return (result, swgEnabled);
        }
        catch (Exception ex)
        {
            Logger.Debug($"Exception during Https server availability check: {ex.Message}");
            ReportServerEvent(startDate, serverAddress, false, false);
            throw;
        }
    }

    private void ReportServerEvent(DateTime start, string serverUrl, bool isAvailable, bool withCert)
    {
        // Elapsed wall-clock time since the probe began, measured with local DateTime.Now on both
        // ends.
        var elapsed = DateTime.Now - start;

        EventReporter.ReportEvent(ReportingEvent.BuildTrustedNetworkHttpsServerEvent(elapsed, isAvailable, withCert, serverUrl));
    }


    /// <summary>
    /// Races all probes and returns the first that reports Enabled, cancelling the rest through the
    /// shared token. Probes that fail or answer false drop out. With no success, or an empty list,
    /// it returns (false, true): unreachable, with SWG treated as enabled. Example: A throws and B
    /// answers true, so B's tuple is returned and C is cancelled.
    /// </summary>
    protected async Task<(bool Enabled, bool SwgEnabled)> CheckAllServersAsync(List<(string Server, bool SwgEnabled)> servers)
    {
        var tokenSource = new CancellationTokenSource();
        var tasks = servers.Select(server => TrustedHttpsServerAvailableAsync(server.Server, server.SwgEnabled, tokenSource.Token)).ToList();

        while (tasks.Count > 0)
        {
            var task = await Task.WhenAny(tasks);
            try
            {
                // Reading Result of a faulted probe throws here; the exception is logged and that
                // probe dropped.
                if (task.Result.Enabled)
                {
                    tokenSource.Cancel();
                    return task.Result;
                }
            }
            catch (TaskCanceledException) { }
            catch (Exception ex)
            {
                Logger.Info("Exception catched: " + ex.Message + ", removing task");
            }
            finally
            {
                // Removed in every case, so the loop ends once each probe has finished.
                tasks.Remove(task);
            }

            if (tokenSource.Token.IsCancellationRequested)
                return (false, true); // in case of some cancellation on-going take swg as enabled
        }

        return (false, true);
    }

    /// <summary>
    /// The same list object is shared with the availability checker, so both see later changes to
    /// it.
    /// </summary>
    public void SetTrustedWebServers(List<TrustedWebServer> trustedWebServers)
    {
        _trustedWebServers = trustedWebServers;
        _serverAvailabilityChecker.TrustedWebServers = trustedWebServers;
    }

    protected virtual void StartNetworkMonitoring()
    {
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChangedHandler;
    }

    private void StopNetworkMonitoring()
    {
        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChangedHandler;
    }

    /// <summary>
    /// Returns true only on a false-to-true switch, telling SetEnabled to recheck now. Disabling
    /// unsubscribes from OS events and, if currently trusted, clears RouterTrusted and publishes
    /// untrusted, which fires Disconnected.
    /// </summary>
    private bool ApplyEnabledState(bool enabled)
    {
        var startNowTask = false;
        if (_enabled != enabled)
        {
            _enabled = enabled;
            if (!_enabled)
            {
                StopNetworkMonitoring();
                if (IsTrustedNetworkConnected())
                {
                    RouterTrusted = false;
                    UpdateIsTrustedNetworkConnected(false);
                }
            }
            else
            {
                StartNetworkMonitoring();
                startNowTask = true;
            }
        }

        return startNowTask;
    }

    /// <summary>
    /// Accepts hex with optional '-' or ':' separators after trimming, 6 to 32 hex digits, even
    /// count. Example: "AA-BB-CC-DD-EE-FF" becomes "aabbccddeeff", which gives 6 bytes. "ABC" (odd
    /// length) or a non-hex pair returns null.
    /// </summary>
    private byte[]? TryParseMacAddress(string? onlyHexInString)
    {
        if (onlyHexInString == null)
            return null;

        var newOnlyHexInString = onlyHexInString.Trim().Replace("-", string.Empty).Replace(":", string.Empty).ToLower();

        if (newOnlyHexInString.Length % 2 != 0 || newOnlyHexInString.Length < 6 || newOnlyHexInString.Length > 32)
            return null;

        var bytes = new byte[newOnlyHexInString.Length / 2];
        var i = 0;
        var j = 0;
        while (i < newOnlyHexInString.Length)
        {
            try
            {
                bytes[j] = Convert.ToByte(newOnlyHexInString.Substring(i, 2), 16);
            }
            catch (FormatException)
            {
                return null;
            }
            i += 2;
            j++;
        }

        return bytes;
    }

    /// <summary>
    /// Settings that are disabled or have unparseable MACs are left out without notice; the list is
    /// built separately, then swapped in.
    /// </summary>
    private void UpdateTrustedWiredNetworkMacAddressList()
    {
        var enabledAddresses = new List<byte[]>();
        _enabledTrustedWiredNetworks.ForEach(setting =>
        {
            if (setting.Enabled)
            {
                var macBinary = TryParseMacAddress(setting.MacAddress);
                if (macBinary != null)
                    enabledAddresses.Add(macBinary);
            }
        });

        _enabledPhysicalAddresses.Clear();
        _enabledPhysicalAddresses.AddRange(enabledAddresses);
    }


    private NetworkInterface[] GetAllInterfaces()
    {
        // Only interfaces whose operational status is Up are considered.
        return NetworkInterfaceHelper.GetAllInterfaces(networkInterface => networkInterface.OperationalStatus == OperationalStatus.Up);
    }

    /// <summary>
    /// Resolves each adapter's gateway IPs to hardware addresses and looks for a configured MAC;
    /// the first match wins. TAP adapters are skipped and their index is handed to
    /// GatewayAddressSource. Gateways it returns that no adapter reported are resolved as one extra
    /// set without an interface.
    /// </summary>
    private void CheckNetworkEnvironment()
    {
        if (WebServersReachable)
            return;

        var previousSwgDisabled = SwgDisabled;
        var interfaces = GetAllInterfaces();
        var gatewaysToResolve = new List<IPAddress>();
        var adapterGateways = new HashSet<IPAddress>();
        int? tapInterfaceIndex = null;

        Logger.Info($"Number of available network interfaces: {interfaces.Length}");
        _physicalAddressSets.Clear();
        Logger.Info("Starting physical addresses resolving");
        // EndResolve sits in the finally block, so it runs after BeginResolve even when resolution
        // throws.
        _resolver.BeginResolve();
        try
        {
            foreach (var networkInterface in interfaces)
            {
                if (!networkInterface.Supports(NetworkInterfaceComponent.IPv4) || networkInterface.GetIPProperties() == null)
                    continue;

                // The index of the last matching TAP adapter found is what gets passed to
                // GatewayAddressSource.
                if (networkInterface.Description.StartsWith("TAP-Windows Adapter"))
                {
                    if (NetworkInterfaceHelper.TryGetNetworkInterfaceIndex(networkInterface, out var index))
                        tapInterfaceIndex = index;
                    continue;
                }

                var gateways = networkInterface.GetIPProperties().GatewayAddresses;
                if (gateways == null || gateways.Count == 0)
                    continue;

                Logger.Info($"Found matching interface ({networkInterface.Description ?? string.Empty}) with {gateways.Count} gateways");
                try
                {
                    foreach (var gateway in gateways)
                    {
                        gatewaysToResolve.Add(gateway.Address);
                        adapterGateways.Add(gateway.Address);
                    }

                    var resolved = _resolver.Resolve(gatewaysToResolve);
                    Logger.Info($"Resolved {resolved.Count} physical addresses for {networkInterface.Description ?? string.Empty} adapter");
                    if (resolved.Count > 0)
                        _physicalAddressSets.Add(new PhysicalAddressSet(networkInterface, resolved));
                }
                finally
                {
                    // Emptied per adapter so each Resolve call sees only that adapter's gateways,
                    // and the list is empty for the unlinked-gateway pass.
                    gatewaysToResolve.Clear();
                }
            }

            var gatewayAddresses = new GatewayAddressSource().GetGatewayAddresses(tapInterfaceIndex).Distinct();
            GatewayAddresses = gatewayAddresses;
            foreach (var gatewayAddress in gatewayAddresses)
            {
                // Gateways already resolved through an adapter are not resolved a second time.
                if (!adapterGateways.Contains(gatewayAddress))
                    gatewaysToResolve.Add(gatewayAddress);
            }

            if (gatewaysToResolve.Any())
            {
                var resolved = _resolver.Resolve(gatewaysToResolve);
                Logger.Info($"Resolved {resolved.Count} physical addresses for gateways not linked to adapters ({string.Join(',', gatewaysToResolve)})");
                if (resolved.Count > 0)
                    _physicalAddressSets.Add(new PhysicalAddressSet(null, resolved));
            }
        }
        finally
        {
            _resolver.EndResolve();
        }

        var trusted = false;
        var anyNetworkAvailable = false;
        foreach (var addressSet in _physicalAddressSets)
        {
            for (var i = 0; i < addressSet.GetCount(); i++)
            {
                var physicalAddress = addressSet.GetEntry(i).Item2;
                // Entries whose hardware address is all zero bytes are skipped and don't set
                // anyNetworkAvailable.
                if (physicalAddress.All(singleByte => singleByte == 0))
                    continue;

                anyNetworkAvailable = true;
                foreach (var entry in _enabledPhysicalAddresses)
                {
                    Logger.Trace("Trusted check for address " + BitConverter.ToString(physicalAddress) + " ...");
                    if (entry.Length != physicalAddress.Length)
                        continue;

                    // Without _trustAnyRouter the bytes must match exactly; with it, any
                    // same-length entry matches.
                    trusted = entry.SequenceEqual(physicalAddress) || _trustAnyRouter;
                    if (!trusted)
                        continue;

                    TrustedMacAddress = BitConverter.ToString(physicalAddress);
                    // Looks up the setting by the configured entry, not the gateway address. A
                    // setting with SwgEnabled false gives true; a missing setting yields null, and
                    // null == false is false.
                    SwgDisabled = _enabledTrustedWiredNetworks.FirstOrDefault(x => TryParseMacAddress(x.MacAddress) is { } mac && entry.SequenceEqual(mac))?.SwgEnabled == false;
                    _trustedRouterInterface = addressSet.GetInterface();
                    if (SwgDisabled)
                        Logger.Trace("Trusted network " + BitConverter.ToString(physicalAddress) + " found and SWG should be disabled...");
                    break;
                }

                if (trusted)
                    break;
            }

            if (trusted)
                break;
        }

        Logger.Info($"Trusted networks: environment recheck --> available: {trusted} any network available {anyNetworkAvailable}");
        if (!trusted && SwgDisabled)
            SwgDisabled = false;

        // The event is raised while _lockObject is held.
        if (previousSwgDisabled != SwgDisabled)
            StatusChanged?.Invoke(this, SwgDisabled);

        // Written after StatusChanged fires, so handlers reading RouterTrusted during that event
        // still see the previous value.
        RouterTrusted = trusted;
    }

    /// <summary>
    /// Entry point for OS address changes and internal rechecks. Web servers are reprobed only if
    /// they were reachable last time; if still reachable, CheckNetworkEnvironment returns early.
    /// The verdict is then published and reported.
    /// </summary>
    private void OnNetworkAddressChangedHandler(object? sender, EventArgs? e)
    {
        lock (_lockObject)
        {
            if (!_enabled)
                return;

            Logger.Info("Received network address change event");
            if (WebServersReachable)
                UpdateWebServerTrust();
            CheckNetworkEnvironment();
            UpdateIsTrustedNetworkConnected(RouterTrusted || WebServersReachable);
            _ = ReportStatusAsync();
        }
    }

    /// <summary>
    /// A candidate must be Up, not loopback, tunnel or PPP, and have at least one gateway and one
    /// DNS server; missing properties make the comparisons false.
    /// </summary>
    private static bool IsPrimaryCandidate(NetworkInterface networkInterface)
    {
        if (networkInterface.OperationalStatus != OperationalStatus.Up ||
            networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
            networkInterface.NetworkInterfaceType == NetworkInterfaceType.Tunnel ||
            networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ppp)
            return false;

        if (!(networkInterface.GetIPProperties()?.GatewayAddresses?.Count > 0))
            return false;

        return networkInterface.GetIPProperties()?.DnsAddresses?.Count > 0;
    }

    /// <summary>
    /// Returns the candidate with the smallest value from GetInterfaceMetricIpv4, or null when none
    /// qualifies.
    /// </summary>
    private NetworkInterface? GetPrimaryInterface()
    {
        var interfaces = NetworkInterfaceHelper.GetAllInterfaces(IsPrimaryCandidate);
        if (interfaces.Count() > 1)
            Logger.Warn($"Found multiple matching interfaces: ({interfaces.Count()}), using the lowest metric one with a gateway.");

        return interfaces.OrderBy(GetInterfaceMetricIpv4).FirstOrDefault();
    }

    /// <summary>
    /// Returns the IPv4 Index property, or int.MaxValue when it is missing or any exception occurs,
    /// so such interfaces sort last.
    /// </summary>
    private static int GetInterfaceMetricIpv4(NetworkInterface interfaceCandidate)
    {
        try
        {
            var interfaceProperties = interfaceCandidate.GetIPProperties();
            return interfaceProperties?.GetIPv4Properties()?.Index ?? int.MaxValue;
        }
        catch
        {
            return int.MaxValue;
        }
    }

    /// <summary>
    /// Uses the trusted router's adapter while RouterTrusted is set, the primary interface while
    /// web servers are reachable, and otherwise nothing. A null result makes BuildNetworkStatus
    /// return null, so no status is sent.
    /// </summary>
    private string? GetClientIp()
    {
        try
        {
            NetworkInterface? networkInterface = null;

            if (RouterTrusted && _trustedRouterInterface != null)
            {
                networkInterface = _trustedRouterInterface;
                Logger.Info("Using trusted router interface: " + networkInterface.Name);
            }
            else if (WebServersReachable) // 能请求到受信任的网站
            {
                networkInterface = GetPrimaryInterface();
                Logger.Info("Using physical network interface for web server: " + (networkInterface?.Name ?? "null"));
            }

            if (networkInterface == null)
            {
                Logger.Warn("Could not find a suitable network interface for determining local IP");
                return null;
            }

            // 获取指定网络接口的本地IPv4地址
            var localIp = NetworkInterfaceHelper.GetIpv4Address(networkInterface);
            if(localIp != null)
            {
                Logger.Info($"Found local IP: {localIp} on interface {networkInterface.Name} (Type: {networkInterface.NetworkInterfaceType})");
                return localIp.ToString();
            }

            Logger.Warn($"Could not find IPv4 address on the selected network interface");
            return null;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to get local client IP address");
            return null;
        }
    }

    /// <summary>
    /// An untrusted status carries only IsTrusted false; a trusted one adds ClientIP, Name and
    /// SwgEnabled, and returns null if no client IP is found.
    /// </summary>
    protected NetworkStatusBase? BuildNetworkStatus()
    {
        if (!IsTrustedNetworkConnected())
        {
            return new UntrustedNetworkStatus
            {
                IsTrusted = false,
            };
        }

        var trustedNetworkStatus = new TrustedNetworkStatus
        {
            IsTrusted = true,
        };

        trustedNetworkStatus.ClientIP = GetClientIp();
        if (trustedNetworkStatus.ClientIP == null)
            return null;

        if (RouterTrusted)
        {
            var macAddress = TrustedMacAddress;
            // Settings MACs are reformatted with BitConverter.ToString, so they compare in the
            // same uppercase dashed form as TrustedMacAddress; with _trustAnyRouter the gateway's
            // MAC may match no setting, leaving Name null.
            var settings = _enabledTrustedWiredNetworks.FirstOrDefault(x => TryParseMacAddress(x.MacAddress) is { } mac && BitConverter.ToString(mac) == macAddress);
            trustedNetworkStatus.Name = settings?.Name;
        }
        else
        {
            // The name comes from the first enabled server in list order, whichever server
            // answered.
            var webServer = _trustedWebServers.FirstOrDefault(x => x.IsEnabled);
            trustedNetworkStatus.Name = webServer?.Name;
        }
        trustedNetworkStatus.SwgEnabled = !SwgDisabled;
        return trustedNetworkStatus;
    }

    /// <summary>
    /// Disposes any pending subscription first. With no channel it returns false; with a closed
    /// channel it subscribes and returns false, deferring the send. A null status also returns
    /// false. Otherwise it sends the status as UTF-8 JSON in a ChannelStatusRequest message,
    /// returning true on success and false on any exception.
    /// </summary>
    protected async Task<bool> SendTrustedStatusAsync(NetworkStatusBase? networkStatus)
    {
        _sdpChannelStateSubscription?.Dispose();
        _sdpChannelStateSubscription = null;

        if (_sdpChannelV1 == null || _sdpChannelV1.Value == null)
        {
            Logger.Warn("SDP v1 channel is not initialized. Cannot send trusted network status.");
            return false;
        }

        if (_sdpChannelV1.Value.State != SdpChannelState.Open)
        {
            Logger.Debug("SDP v1 channel is not open. Subscribing to state changes to send when open.");
            // The captured networkStatus is sent by HandleInitialStateTask once an Open state
            // arrives.
            _sdpChannelStateSubscription = _sdpChannelV1.Value.CurrentAndFutureStates.Subscribe(state => HandleInitialStateTask(state, networkStatus));
            return false;
        }

        try
        {
            if (networkStatus == null)
            {
                Logger.Warn("Skipped sending trusted network status to SDP v1 because message was not constructed as it should.");
                return false;
            }
            var channelStatusRequest = new ChannelStatusRequest()
            {
                TrustedNetwork = networkStatus
            };
            var jsonContent = JsonConvert.SerializeObject(channelStatusRequest);
            var bytesToSend = Encoding.UTF8.GetBytes(jsonContent);
            if (jsonContent == null || bytesToSend == null)
            {
                Logger.Error("Failed to serialize channel status request to JSON or convert to bytes. Not sending trusted network status to SDP.");
                return false;
            }
            var messageCode = SdpCode.ChannelStatusRequest;
            var messageFlags = (int)SdpMessageFlags.ContentString; //this has content type JSON so Content has to be a string
            var message = new Message(ref messageCode, ref bytesToSend, ref messageFlags);
            await _sdpChannelV1.Value.Session.SendAsync(message);
            Logger.Info($"Sent trusted network status to SDP v1: {jsonContent}");
            return true;

        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to send trusted network status to SDP v1");
            return false;
        }
    }
}
