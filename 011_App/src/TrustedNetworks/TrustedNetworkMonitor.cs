/*
 * Decides whether the machine is on a trusted network and reports changes to subscribers,
 * analytics and the SDP channel. A network counts as trusted if an ARP-resolved gateway MAC
 * matches a configured wired-network MAC, or if a configured HTTPS web server answers.
 * Address-change events, the reread timer and RecheckNetworkEnvironment each run, under syncRoot:
 * CheckTrustedRouters, CheckTrustedWebServers, SetConnected, SyncSwgState, then a status send.
 * Address changes and timer ticks clear WebServerReachable first, so the router check always runs
 * for them. When a scan sees an all-zero gateway address and no trusted match, a one-shot 5-second
 * timer repeats the pass, at most 6 times per episode.
 */
using AdapterEndpoints;
using EventReporting;
using Identification;
using IpRouting;
using Newtonsoft.Json;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Arp;
using DorlaTor.Core.Connectivity;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.EventReporters;
using DorlaTor.Core.InterProcessCommunication;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Sdp.Models;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Agent.Analytics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static System.DateTime;
using static System.Convert;
using static System.TimeSpan;
using static System.String;
using static DorlaTor.Core.EventReporter.ReportingEvent;
using static DorlaTor.Core.NetworkInterfaceHelper;
using static System.Net.NetworkInformation.NetworkChange;

namespace TrustedNetworks
{
    /// <summary>
    /// ConnectedToTrustedRouter and WebServerReachable hold each check's result, and
    /// connectedToTrustedNetwork holds their OR as set by SetConnected. SwgDisabled is whichever
    /// check last set it. reportedSwgDisabled is what SwgStateChanged handlers were last told.
    /// </summary>
    public class TrustedNetworkMonitor
    {
        public delegate void NetworkStateHandler(object sender, bool swgDisabled);

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly ArpResolver arpResolver = new ArpResolver();

        // List of gateways' MAC addresses that should be treated as trusted
        private readonly List<byte[]> trustedGatewayMacs = new List<byte[]> ();

        /// <summary>
        /// Settings as last passed to UpdateTrustedWiredSettings. They are compared with
        /// SequenceEqual to detect a change, and searched by MAC for the SWG flag and the network
        /// name.
        /// </summary>
        private readonly List<TrustedWiredNetworkSetting> trustedWiredSettings = new List<TrustedWiredNetworkSetting> ();
        
        /// <summary>
        /// Resolved on first use by SendStatusToSdpAsync, which treats a null Lazy or a null Value
        /// as an uninitialised channel.
        /// </summary>
        private readonly Lazy<ISdpChannel<SdpChannelState>?> sdpChannel;

        /// <summary>
        /// Holds a pending status until the channel opens. It is disposed at the start of each send
        /// and after a deferred send succeeds.
        /// </summary>
        private IDisposable? channelStateSubscription;

        private List<TrustedWebServer> trustedWebServers = new List<TrustedWebServer>();

        /// <summary>
        /// Filled by the virtual ResolveGatewayPhysicalAddresses and read by
        /// EvaluateTrustedRouters, so an override must fill it. It has one entry per adapter with
        /// resolved addresses, plus at most one with a null adapter for route-table gateways.
        /// </summary>
        private protected List<AdapterEndpointList> physicalAddressEntries = new List<AdapterEndpointList>();

        private bool connectedToTrustedNetwork;

        /// <summary>
        /// Null when the match came from the route-table entry. In that case GetLocalClientIp
        /// cannot use the router branch.
        /// </summary>
        private INetworkAdapter? trustedRouterAdapter;

        private bool trustedNetworksEnabled;

        /// <summary>
        /// Lock for all check state. It is re-entrant, so nested locks on the same thread do not
        /// block. GetTrustedNetworkName waits at most 500 ms for it.
        /// </summary>
        private object syncRoot = new object();

        /// <summary>
        /// Performs the certificate-validated server check and also receives the web-server list.
        /// </summary>
        private ServerConnectivity.NetworkSettingsStore networkSettingsStore;

        private readonly IEventReportingSvc eventReportingSvc;

        protected readonly EventReporterBase eventReporter;

        private static readonly TimeSpan RereadInterval = FromSeconds(5);

        private static readonly TimeSpan RereadWindow = FromSeconds(30);
        
        /// <summary>
        /// 30 s / 5 s = 6 rereads per episode.
        /// </summary>
        private static readonly int MaxRereads = (int)(RereadWindow.Ticks / RereadInterval.Ticks);

        /// <summary>
        /// One-shot timer created disarmed, with infinite due time and period. UpdateRereadPoll
        /// arms it for a single 5-second tick each time.
        /// </summary>
        private readonly ITimer rereadTimer;

        /// <summary>
        /// True while a reread is scheduled. OnRereadTimer does nothing when it is false, so a tick
        /// that fires after StopRereadPoll is ignored.
        /// </summary>
        private bool rereadActive;

        /// <summary>
        /// Decremented on each tick. StopRereadPoll resets it to 6, so the next episode starts with
        /// a full budget.
        /// </summary>
        private int rereadsLeft = MaxRereads;
        
        /// <summary>
        /// When true, any trusted MAC of the same length as a resolved gateway MAC counts as a
        /// match, so the byte comparison no longer decides trust.
        /// </summary>
        private bool trustAnyGateway;

        protected bool SwgDisabled;

        /// <summary>
        /// Written by RaiseSwgStateChanged. It starts false, so an initial SwgDisabled of false
        /// raises nothing.
        /// </summary>
        private volatile bool reportedSwgDisabled;

        /// <summary>
        /// Matched gateway MAC in BitConverter form, such as AA-12-56-CD-57-1B. It is used in
        /// events and to find the network name. EvaluateTrustedRouters does not clear it when
        /// nothing matches.
        /// </summary>
        protected string? TrustedGatewayMac;

        /// <summary>
        /// Address of the server that answered first in the last successful search.
        /// GetTrustedNetworkName prefers that server's name.
        /// </summary>
        private volatile string? reachableServerAddress;

        protected bool WebServerReachable;

        protected bool ConnectedToTrustedRouter;

        /// <summary>
        /// Stored before the send is awaited, so a deferred or failed send still counts as the last
        /// status.
        /// </summary>
        protected NetworkStatusBase? LastSentStatus;
        
        /// <summary>
        /// Deferred Distinct over the route-table gateways of the last scan. It is re-evaluated on
        /// each enumeration.
        /// </summary>
        protected IEnumerable<IPAddress>? ResolvedGateways;

        private readonly IIdentifiable identifiable;
        private readonly IConnectionDecisionEvaluator? connectionDecisionEvaluator;

        private event NetworkStateHandler? TrustedNetworkConnected;

        private event NetworkStateHandler? TrustedNetworkDisconnected;

        private event NetworkStateHandler? SwgStateChanged;

        public TrustedNetworkMonitor(YarkonEventReporter eventReporter, Lazy<ISdpChannel<SdpChannelState>?> sdpChannel, IIdentifiable identifiable, ServerConnectivity.NetworkSettingsStore networkSettingsStore, bool trustAnyGateway = false, IConnectionDecisionEvaluator connectionDecisionEvaluator = null, TimeProvider timeProvider = null)
        {
            // The timer comes from the given TimeProvider, or from TimeProvider.System when none
            // is given. Address events are subscribed at once, but the handler ignores them until
            // SetEnabled(true).
            rereadTimer = (timeProvider ?? TimeProvider.System).CreateTimer(OnRereadTimer, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            this.eventReporter = eventReporter;
            this.networkSettingsStore = networkSettingsStore;
            this.identifiable = identifiable;
            this.sdpChannel = sdpChannel;
            SubscribeNetworkChanges();
            this.trustAnyGateway = trustAnyGateway;
            this.connectionDecisionEvaluator = connectionDecisionEvaluator;
        }

        public bool IsSwgDisabled()
        {
            // Read without taking syncRoot.
            return SwgDisabled;
        }

        public void AddTrustedNetworkConnected(NetworkStateHandler handler)
        {
            TrustedNetworkConnected += handler;
        }

        public void RemoveTrustedNetworkConnected(NetworkStateHandler handler)
        {
            TrustedNetworkConnected -= handler;
        }

        public void AddTrustedNetworkDisconnected(NetworkStateHandler handler)
        {
            TrustedNetworkDisconnected += handler;
        }

        public void RemoveTrustedNetworkDisconnected(NetworkStateHandler handler)
        {
            TrustedNetworkDisconnected -= handler;
        }

        public void AddSwgStateChanged(NetworkStateHandler handler)
        {
            SwgStateChanged += handler;
        }

        public void RemoveSwgStateChanged(NetworkStateHandler handler)
        {
            SwgStateChanged -= handler;
        }

        public bool IsConnectedToTrustedNetwork()
        {
            lock (syncRoot)
            {
                return connectedToTrustedNetwork;
            }
        }

        public bool IsEnabled()
        {
            lock (syncRoot)
            {
                return trustedNetworksEnabled;
            }
        }

        public void SetEnabled(bool value)
        {
            lock (syncRoot)
            {
                logger.Trace($"Switching enabled from {trustedNetworksEnabled} to {value}");
                // ApplyEnabled returns true only on a switch from false to true. Only then is a
                // full pass run at once.
                if (ApplyEnabled(value))
                {
                    logger.Info("Checking network environment");
                    OnNetworkAddressChanged(this, null);
                }

                if (!value)
                {
                    // Each call with false marks the provider Ready, even when the feature was
                    // already disabled.
                    connectionDecisionEvaluator?.UpdateProviderState("trusted_networks", ProviderReadiness.Ready);
                }
            }
        }

        public void UpdateTrustedWiredSettings(TrustedWiredNetworkSetting[]? settings)
        {
            lock (syncRoot)
            {
                bool changed;
                if (settings != null)
                {
                    // SequenceEqual is order-sensitive, so reordered settings count as changed. A
                    // null array counts as a change only when settings are held.
                    changed = !trustedWiredSettings.SequenceEqual(settings);
                }
                else
                {
                    changed = trustedWiredSettings.Count > 0;
                }

                if (changed)
                {
                    trustedWiredSettings.Clear();
                    if (settings != null)
                    {
                        trustedWiredSettings.AddRange(settings);
                    }

                    // MACs are re-parsed before the pass so that the router scan matches against
                    // the new settings.
                    RebuildTrustedGatewayMacs();
                    OnNetworkAddressChanged(this, null);
                }
            }
        }

        private void SetConnected(bool value)
        {
            lock (syncRoot)
            {
                var savedConnValue = connectedToTrustedNetwork;

                logger.Info($"Initially connected to trusted network: {savedConnValue} New value: {value}");

                connectedToTrustedNetwork = value; // must be set first as below can be async

                // While enabled, each verdict update marks the provider Ready whatever the value.
                if (trustedNetworksEnabled)
                {
                    connectionDecisionEvaluator?.UpdateProviderState("trusted_networks", ProviderReadiness.Ready);
                }

                // run out-of-lock so reporting/event handlers can't stall the routing/check thread
                var newConnValue = value;
                var swgDisabled = SwgDisabled;
                var connectedToRouter = ConnectedToTrustedRouter;
                var networkName = TrustedGatewayMac;   // captured HERE, before the gateway re-read can reset it on a disconnect
                // Compares the old and new verdicts: true→false takes the disconnected path,
                // false→true the connected path, and an equal pair neither. Handlers and events
                // get the SWG flag and router kind as they were when SetConnected ran.
                Task.Run(() =>
                {
                    if (savedConnValue && !newConnValue)
                        {
                            logger.Trace("Invoking OnTrustedNetworkDisconnected event");
                            eventReporter.ReportEvent(
                                ReportingEventV2.BuildNetworkStatusUntrustedStartSingleEvent(UtcNow,
                                    networkName, identifiable?.GetIdentifier()));
                            TrustedNetworkDisconnected?.Invoke(this, swgDisabled);
                        }
                    if (!savedConnValue && newConnValue)
                    {
                        logger.Trace("Invoking OnTrustedNetworkConnected event");
                        // The name is web_server when TrustedGatewayMac is null. The kind is
                        // router or web_server depending on ConnectedToTrustedRouter.
                        eventReporter.ReportEvent(
                            BuildOnpConnectedToEnvironment(networkName ?? "web_server", true,
                                connectedToRouter ? "router" : "web_server", !swgDisabled));
                        eventReporter.ReportEvent(
                            ReportingEventV2.BuildNetworkStatusTrustedStartSingleEvent(UtcNow,
                                networkName, identifiable?.GetIdentifier()));
                        TrustedNetworkConnected?.Invoke(this, swgDisabled);
                    }
                });

            }
        }

        public virtual bool RecheckNetworkEnvironment()
        {
            lock (syncRoot)
            {
                logger.Info($"Trusted networks enabled: {trustedNetworksEnabled}");

                if (trustedNetworksEnabled)
                {
                    // WebServerReachable is not cleared here. While a server is reachable,
                    // CheckTrustedRouters returns at once and stops the reread poll, so the last
                    // server result decides the verdict.
                    CheckTrustedRouters();
                    CheckTrustedWebServers();

                    SetConnected(ConnectedToTrustedRouter || WebServerReachable); // not using Connected property because unnecessary locking
                    SyncSwgState();
                    logger.Info($"Manual recheck of network environment finished. Trusted: {IsConnectedToTrustedNetwork()}");
                    // Not awaited. The status is built and compared under syncRoot, and the SDP
                    // send completes later.
                    SendTrustedNetworkStatusAsync();
                    return IsConnectedToTrustedNetwork();
                }
                else
                {
                    // When disabled, handlers are told false if SwgDisabled is set. This also sets
                    // reportedSwgDisabled to false, but SwgDisabled itself is not changed.
                    if (IsSwgDisabled())
                    {
                        RaiseSwgStateChanged(false);
                    }
                    return false;
                }
            }
        }

        public async Task SendTrustedNetworkStatusAsync()
        {
            var networkStatus = BuildNetworkStatus();
            // A null status means trusted but no local IPv4 address. Nothing is sent and
            // LastSentStatus is kept.
            if (networkStatus == null)
            {
                logger.Warn("Cannot send trusted network status because message was not constructed properly.");
                return;
            }

            if (HasStatusChanged(networkStatus))
            {
                logger.Info("Trusted network status has changed, sending update.");
                LastSentStatus = networkStatus;
                await SendStatusToSdpAsync(networkStatus);
            }
            else
            {
                logger.Info("Trusted network status hasn't changed, skipping send.");
            }
        }

        /// <summary>
        /// Worked cases: no last status → true. Untrusted then untrusted → false. Trusted then
        /// untrusted → true. Trusted then trusted with the same ClientIP, Name and SwgEnabled →
        /// false; with a new Name → true. If either is not a TrustedNetworkStatus, the result is
        /// false.
        /// </summary>
        protected bool HasStatusChanged(NetworkStatusBase status)
        {
            if (LastSentStatus == null || LastSentStatus.IsTrusted != status.IsTrusted)
            {
                return true;
            }

            if (LastSentStatus.IsTrusted == false)
            {
                return false;
            }

            if (status is TrustedNetworkStatus current && LastSentStatus is TrustedNetworkStatus previous)
            {
                return current.ClientIP != previous.ClientIP ||
                       current.Name != previous.Name ||
                       current.SwgEnabled != previous.SwgEnabled;
            }
            return false;
        }

        public void CheckTrustedWebServers()
        {
            // when connected to a trusted router, the web server check is skipped
            if (ConnectedToTrustedRouter)
            {
                return;
            }

            // The provider shows Checking until SetConnected marks it Ready.
            connectionDecisionEvaluator?.UpdateProviderState("trusted_networks", ProviderReadiness.Checking);
            var servers = new List<(string Server, bool SwgEnabled)>();
            lock (syncRoot)
            {
                // create server list
                servers = trustedWebServers
                    .Where(x => x.IsEnabled)
                    .Select(x => (x.WebServer, x.SwgEnabled))
                    .ToList();
            }

            // wait for result and save it
            var result = FindReachableServerAsync(servers).GetAwaiter().GetResult();
            WebServerReachable = result.accessible;
            // Example: (true, false) → reachable with SWG disabled; (false, anything) → both
            // false. No event is raised here; SyncSwgState does that after the verdict.
            SwgDisabled = result.accessible && !result.swgEnabled;
        }

        public void RaiseSwgStateChanged(bool swgDisabled)
        {
            // Recorded before the handlers run, so SyncSwgState later sees this value as already
            // reported.
            reportedSwgDisabled = swgDisabled;
            SwgStateChanged?.Invoke(this, swgDisabled);
        }

        /// <summary>
        /// Raises only when the current flag differs from the last one reported. For example,
        /// reported false and SwgDisabled true raises true; a later pass that is still true raises
        /// nothing.
        /// </summary>
        private void SyncSwgState()
        {
            if (reportedSwgDisabled != SwgDisabled)
            {
                RaiseSwgStateChanged(SwgDisabled);
            }
        }

        private async Task<(bool accessible, bool swgEnabled)> CheckServerAsync(string serverAddress, bool swgEnabled, CancellationToken token)
        {
            var time = Now;
            // Settings are looked up by address. With duplicate addresses, the first entry's
            // certificate settings apply to each check.
            var server = trustedWebServers.FirstOrDefault(x => x.WebServer == serverAddress);
            logger.Trace($"Checking https server availability: Name:{server.Name} Enabled:{server.IsEnabled} Bypass cert:{server.BypassCertificate} Cert empty:{IsNullOrEmpty(server.Certificate)}");
            // A configured, non-bypassed certificate routes the check to networkSettingsStore.
            // Otherwise a plain HTTPS availability call decides.
            if (server.BypassCertificate == false && !IsNullOrEmpty(server.Certificate))
            {
                try
                {
                    var result = await networkSettingsStore.CheckServerReachableAsync(serverAddress, token);
                    logger.Info($"Https server certification validation result: {result}");
                    ReportHttpsServerCheck(time, serverAddress, result, isCertificateValidationOn: true);
                    return (result, swgEnabled);
                }
                catch (Exception e)
                {
                    logger.Warn(e, "Exception during https server's certificate validation");
                    ReportHttpsServerCheck(time, serverAddress, result: false, isCertificateValidationOn: true);
                    // Failures are reported as unsuccessful with the elapsed time, then rethrown
                    // so the search sees a faulted task.
                    throw;
                }
            }
            else
            {
                try
                {
                    // This branch has no await, so the availability call finishes before the task
                    // is returned, that is, inside the ToDictionary that starts the checks.
                    var smbWebApiClient = WebApi.NewSmbWebApiClient(eventReportingSvc);
                    RequestOptions? options = null;
                    var result = smbWebApiClient.IsWebServerAvailable(serverAddress, 5000, token, ref options);
                    ReportHttpsServerCheck(time, serverAddress, result: result, isCertificateValidationOn: false);
                    logger.Info($"Https server availability (without cert) result: {result}.");
                    return (result, swgEnabled);
                }
                catch (Exception e)
                {
                    logger.Warn(e, "Exception during Https server availability check");
                    ReportHttpsServerCheck(time, serverAddress, result: false, isCertificateValidationOn: false);
                    throw;
                }
            }
        }

        private void ReportHttpsServerCheck(DateTime startTime, string serverAddress, bool result, bool isCertificateValidationOn)
        {
            // Both ends use local DateTime.Now, so the duration covers the whole check, including
            // failures.
            var duration = Now - startTime;
            eventReporter.ReportEvent(BuildTrustedNetworkHttpsServerEvent(duration, result, isCertificateValidationOn, serverAddress));
        }

        protected async Task<(bool accessible, bool swgEnabled)> FindReachableServerAsync(List<(string Server, bool SwgEnabled)> servers)
        {
            var token = new CancellationTokenSource();
            // Keys are the check tasks themselves, so duplicate addresses still each get an entry.
            // The value maps the winning task back to its address.
            var serverAddressesByTask = servers.ToDictionary(server => CheckServerAsync(server.Server, server.SwgEnabled, token.Token), server => server.Server);
            // run all checks in parallel
            var allServers = serverAddressesByTask.Keys.ToList();

            // Tasks are handled in completion order. The first result with accessible true wins,
            // and false, faulted or cancelled results are dropped. An empty list returns (false,
            // true), that is unreachable with SWG enabled.
            while (allServers.Count > 0)
            {
                // wait until any task finish
                var finishedTask = await Task.WhenAny(allServers);
                try
                {
                    // Result rethrows a faulted task's exception wrapped in AggregateException,
                    // and the general catch logs it.
                    var res = finishedTask.Result;
                    if (res.accessible)
                    {
                        // The winner's address is recorded before the other checks are cancelled,
                        // so GetTrustedNetworkName can name the network after the server that
                        // answered.
                        reachableServerAddress = serverAddressesByTask[finishedTask];
                        token.Cancel();
                        return res;
                    }
                }
                catch (TaskCanceledException)
                {
                }
                catch (Exception e)
                {
                    logger.Warn(e, "Exception catched, removing task");
                }
                finally
                {
                    // The finished task is always removed, so each task is awaited once and the
                    // loop ends when none remain.
                    allServers.Remove(finishedTask);
                }

                if (token.Token.IsCancellationRequested)
                {
                    return (false, true);
                }
            }

            return (false, true);
        }

        public void SetTrustedWebServers(List<TrustedWebServer> servers)
        {
            // The caller's list object itself is kept and shared with networkSettingsStore, so
            // both see later changes to it.
            trustedWebServers = servers;
            networkSettingsStore.TrustedWebServers = servers;
        }

        protected virtual void SubscribeNetworkChanges()
        {
            NetworkAddressChanged += OnNetworkAddressChanged;
        }

        private void UnsubscribeNetworkChanges()
        {
            NetworkAddressChanged -= OnNetworkAddressChanged;
        }

        /// <summary>
        /// Acts only on a real change. Disabling unsubscribes, stops the poll, and if trusted
        /// clears the router flag and sets the verdict false, which fires the disconnected event;
        /// WebServerReachable is left as is. Enabling subscribes and returns true to request a
        /// pass.
        /// </summary>
        private bool ApplyEnabled(bool value)
        {
            bool needsInitialCheck = false;
            if (trustedNetworksEnabled != value)
            {
                trustedNetworksEnabled = value;

                if (trustedNetworksEnabled == false)
                {
                    UnsubscribeNetworkChanges();
                    StopRereadPoll();

                    if (IsConnectedToTrustedNetwork())
                    {
                        ConnectedToTrustedRouter = false;
                        SetConnected(false);
                    }
                }
                else
                {
                    SubscribeNetworkChanges();
                    needsInitialCheck = true;
                }
            }

            return needsInitialCheck;
        }

        /// <summary>
        /// Example: "AA-12-56-CD-57-1B" → "aa1256cd571b" → 6 bytes. Even lengths from 6 to 32 hex
        /// digits (3 to 16 bytes) are accepted; anything else gives null. A non-hex pair makes
        /// ToByte throw FormatException.
        /// </summary>
        private byte[]? ParseMacAddress(string? macAddress)
        {
            if (macAddress == null)
            {
                return null;
            }

            string hexDigits = macAddress.Trim().Replace("-", Empty).Replace(":", Empty)
                .ToLower();
            if (hexDigits.Length % 2 != 0 || hexDigits.Length < 6 || hexDigits.Length > 32)
            {
                return null;
            }

            byte[] macBytes = new byte[hexDigits.Length / 2];
            int i = 0;
            int byteIndex = 0;
            while (i < hexDigits.Length)
            {
                macBytes[byteIndex] = ToByte(hexDigits.Substring(i, 2), 16);
                i += 2;
                byteIndex++;
            }

            return macBytes;
        }

        private void RebuildTrustedGatewayMacs() // "only called in locked"
        {
            // Disabled settings and unparsable MACs are dropped. The list is replaced only after
            // parsing ends, so an exception leaves the old list.
            var enabledAddresses = new List<byte[]>();
            trustedWiredSettings.ForEach(setting =>
            {
                if (setting.Enabled)
                {
                    var macBytes = ParseMacAddress(setting.MacAddress);
                    if (macBytes != null)
                    {
                        enabledAddresses.Add(macBytes);
                    }
                }
            });

            trustedGatewayMacs.Clear();
            trustedGatewayMacs.AddRange(enabledAddresses);
        }

        private INetworkAdapter[] GetUpAdapters()
        {
            var allInterfaces = GetAllInterfaces(adapter =>
            {
                return adapter.OperationalStatus == OperationalStatus.Up;
            });
            return allInterfaces;
        }

        private void CheckTrustedRouters()
        {
            // A reachable web server skips the scan and ends any reread episode. Callers that want
            // a scan clear WebServerReachable first.
            if (WebServerReachable)
            {
                StopRereadPoll();
                return;
            }

            connectionDecisionEvaluator?.UpdateProviderState("trusted_networks", ProviderReadiness.Checking);
            ResolveGatewayPhysicalAddresses();
            EvaluateTrustedRouters();
        }

        /// <summary>
        /// Scans Up adapters with IPv4, resolving each adapter's gateways as its own batch. It then
        /// resolves the route-table gateways that no adapter reported into one entry with a null
        /// adapter. A throw leaves physicalAddressEntries partly filled.
        /// </summary>
        protected virtual void ResolveGatewayPhysicalAddresses()
        {
            // get the network interfaces
            INetworkAdapter[] allInterfaces = GetUpAdapters();
            
            List<IPAddress> gatewaysToResolve = new List<IPAddress>();
            HashSet<IPAddress> adapterGateways = new HashSet<IPAddress>();
            int? internalTunnelIndex = null;
            logger.Info($"Number of available network interfaces: {allInterfaces.Length}");
            physicalAddressEntries.Clear();
            logger.Info("Starting physical addresses resolving");
            // The resolver cache is turned on for the whole scan and turned off in finally, even
            // when resolving throws.
            arpResolver.EnableCache();
            try
            {
                foreach (INetworkAdapter networkAdapter in allInterfaces)
                {
                    if (networkAdapter.Ipv4Index > -1)
                    {
                        // The TAP adapter's gateways are not resolved. Its interface index is
                        // passed to the route enumeration below.
                        if (networkAdapter.Description.StartsWith("TAP-Windows Adapter"))
                        {
                            if (TryGetNetworkInterfaceIndex(networkAdapter, out var id))
                            {
                                internalTunnelIndex = id;
                            }
                            continue;
                        }

                        var gatewayAddresses = networkAdapter.GatewayAddresses;

                        if (gatewayAddresses.Count > 0)
                        {
                            logger.Info($"Found matching interface ({networkAdapter.Description ?? Empty}) with {gatewayAddresses.Count} gateways");
                            try
                            {
                                foreach (var gatewayAddress in gatewayAddresses)
                                {
                                    gatewaysToResolve.Add(gatewayAddress);
                                    adapterGateways.Add(gatewayAddress);
                                }

                                var resolvedMacs =  arpResolver.ResolveMacs(gatewaysToResolve);
                                logger.Info($"Resolved {resolvedMacs.Count} physical addresses for {networkAdapter.Description ?? Empty} adapter");

                                if (resolvedMacs.Count > 0)
                                {
                                    var adapterEntry = new AdapterEndpointList(networkAdapter, resolvedMacs);
                                    physicalAddressEntries.Add(adapterEntry);
                                }
                            }
                            finally
                            {
                                // The batch is emptied even if ResolveMacs throws, so each adapter
                                // starts with an empty batch.
                                gatewaysToResolve.Clear();
                            }
                        }
                    }
                }

                var resolver = new RouteManager();
                var routeGateways = resolver.EnumerateGatewaysExcludingInterface(internalTunnelIndex);
                var distinctAddresses = routeGateways.Distinct();
                ResolvedGateways = distinctAddresses;
                foreach (var address in distinctAddresses)
                {
                     // Gateways already resolved for an adapter are skipped. For example, route
                     // gateways {A, B} with A on an adapter resolve only B.
                     if(!adapterGateways.Contains(address))
                        gatewaysToResolve.Add(address);
                }

                if (gatewaysToResolve.Any())
                {
                    var resolvedMacs =  arpResolver.ResolveMacs(gatewaysToResolve);
                    logger.Info($"Resolved {resolvedMacs.Count} physical addresses for gateways not linked to adapters ({string.Join(',',gatewaysToResolve)})");

                    if (resolvedMacs.Count > 0)
                    {
                        var adapterEntry = new AdapterEndpointList(null, resolvedMacs);
                        physicalAddressEntries.Add(adapterEntry);
                    }
                }
            }
            finally
            {
                arpResolver.DisableCache();
            }
        }

        /// <summary>
        /// Walks resolved gateways in entry order. The first trusted match sets the MAC, the SWG
        /// flag and the adapter, and the breaks end the search. Finally it sets
        /// ConnectedToTrustedRouter and updates the reread poll.
        /// </summary>
        private void EvaluateTrustedRouters()
        {
            bool isTrustedRouterFound = false;
            bool isAnyGatewayResolved = false;
            bool isZeroedGatewaySeen = false;
            foreach (AdapterEndpointList adapterEntry in physicalAddressEntries)
            {
                for (int i = 0; i < adapterEntry.GetCount(); i++)
                {
                    // All-zero addresses are never matched. They only set the flag that can start
                    // a reread poll.
                    if (adapterEntry.GetItem(i).Item2.All(singleByte => singleByte == 0))
                    {
                        isZeroedGatewaySeen = true;
                        continue;
                    }

                    isAnyGatewayResolved = true;
                    foreach (byte[] entry in trustedGatewayMacs)
                    {
                        logger.Trace("Trusted check for address " + BitConverter.ToString(adapterEntry.GetItem(i).Item2) + " ...");

                        // Unequal lengths skip the entry. Otherwise isTrustedRouterFound is set to
                        // the byte match, or to true when trustAnyGateway is set, and a false
                        // value skips. Example: a 6-byte gateway MAC against a 6-byte trusted
                        // entry with equal bytes gives true.
                        if (entry.Length != adapterEntry.GetItem(i).Item2.Length || !(isTrustedRouterFound = entry.AsSpan().SequenceEqual(adapterEntry.GetItem(i).Item2) || trustAnyGateway))
                        {
                            continue;
                        }

                        TrustedGatewayMac = BitConverter.ToString(adapterEntry.GetItem(i).Item2);
                        // SWG is disabled only when a setting whose parsed MAC equals the matched
                        // trusted entry has SwgEnabled false. No such setting gives null == false,
                        // which is false. A null parsed MAC becomes an empty span and does not
                        // match.
                        SwgDisabled = trustedWiredSettings.FirstOrDefault(x => entry.AsSpan().SequenceEqual(ParseMacAddress(x.MacAddress)))
                            ?.SwgEnabled == false;
                        trustedRouterAdapter = adapterEntry.GetAdapter();
                        if (SwgDisabled)
                        {
                            logger.Trace("Trusted network " + BitConverter.ToString(adapterEntry.GetItem(i).Item2) + " found and SWG should be disabled...");
                        }

                        break;
                    }

                    if (isTrustedRouterFound)
                    {
                        break;
                    }
                }

                if (isTrustedRouterFound)
                {
                    break;
                }
            }

            logger.Info($"Trusted networks: environment recheck --> available: {isTrustedRouterFound} any network available {isAnyGatewayResolved} zeroed gateway address seen {isZeroedGatewaySeen}");

            // Without a match, the SWG flag returns to false, so SWG is not left disabled on an
            // untrusted network.
            if (!isTrustedRouterFound && SwgDisabled)
            {
                SwgDisabled = false;
            }

            ConnectedToTrustedRouter = isTrustedRouterFound;
            // The poll runs only when an all-zero address was seen and nothing matched. For
            // example, entries {all-zero, unknown MAC} arm the timer; any match, or no all-zero
            // address, stops it and resets the budget.
            var hasTrustedConfiguration = isZeroedGatewaySeen && !isTrustedRouterFound;
            UpdateRereadPoll(hasTrustedConfiguration);
        }

        private void OnNetworkAddressChanged(object? sender, EventArgs? e)
        {
            lock (syncRoot)
            {
                if (!trustedNetworksEnabled)
                {
                    return;
                }

                logger.Info("Received network address change event");

                // Cleared so that the router scan runs on every address change and the web servers
                // are asked again.
                WebServerReachable = false;
                CheckTrustedRouters();
                CheckTrustedWebServers();

                SetConnected(ConnectedToTrustedRouter || WebServerReachable); // don't use Connected property because he creates redundant locking
                SyncSwgState();

                // Not awaited. The status is built under syncRoot and the SDP send completes
                // later.
                SendTrustedNetworkStatusAsync();
            }
        }

        /// <summary>
        /// Runs on a timer thread. Trace: tick 1 takes rereadsLeft from 6 to 5 and re-arms, and so
        /// on until tick 6 takes it to 0; then UpdateRereadPoll sees 0, stops the poll and resets
        /// the budget to 6. Any exception stops the poll.
        /// </summary>
        private void OnRereadTimer(object? state)
        {
            try
            {
                lock (syncRoot)
                {
                    if (!rereadActive || !trustedNetworksEnabled)
                    {
                        return; // nothing to do
                    }
                    // Decremented before the pass, so UpdateRereadPoll inside the pass sees the
                    // remaining budget.
                    rereadsLeft--;
                    logger.Info($"Trusted networks: re-reading the gateway, " +
                                    $"{rereadsLeft} re-reads left in this episode");
                    WebServerReachable = false;
                    CheckTrustedRouters();
                    CheckTrustedWebServers();
                    SetConnected(ConnectedToTrustedRouter || WebServerReachable);
                    SyncSwgState();
                    SendTrustedNetworkStatusAsync();
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Trusted networks: the gateway re-read failed, stopping the poll");
                lock (syncRoot)
                {
                    StopRereadPoll();
                }
            }
        }

        /// <summary>
        /// Each call re-arms one 5-second tick. An address change during an episode re-arms without
        /// resetting rereadsLeft, so the 6-reread budget covers the whole episode.
        /// </summary>
        private void UpdateRereadPoll(bool zeroedGatewaySeen)
        {
            if (!zeroedGatewaySeen || !trustedNetworksEnabled || rereadsLeft <= 0)
            {
                StopRereadPoll();
                return;
            }
            rereadActive = true;
            rereadTimer.Change(RereadInterval, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Disarms the timer, clears the active flag and restores the full budget for the next
        /// episode.
        /// </summary>
        private void StopRereadPoll()
        {
            rereadActive = false;
            rereadsLeft = MaxRereads;
            rereadTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        private INetworkAdapter? FindPhysicalAdapter()
        {
            // Selects adapters that are Up, not loopback, tunnel or PPP, and have both a gateway
            // and a DNS server.
            var allInterfaces = GetAllInterfaces(adapter =>
            {
                return adapter.OperationalStatus == OperationalStatus.Up
                       && adapter.InterfaceType != NetworkInterfaceType.Loopback
                       && adapter.InterfaceType != NetworkInterfaceType.Tunnel
                       && adapter.InterfaceType != NetworkInterfaceType.Ppp
                       && adapter.GatewayAddresses.Count > 0
                       && adapter.DnsAddresses.Count > 0;
            });
            if (allInterfaces.Length > 1)
            {
                logger.Warn($"Found multiple matching interfaces: ({allInterfaces.Length}), using the lowest metric one with a gateway.");
            }

            // Ipv4Index is the ordering key, and adapters without IPv4 sort last. With no match,
            // the result is null.
            return allInterfaces.OrderBy(adapter => adapter.Ipv4Index >= 0 ? adapter.Ipv4Index : Int32.MaxValue).FirstOrDefault();
        }

        /// <summary>
        /// Router trust uses the matched adapter. Web-server trust picks a physical gateway
        /// adapter. A null adapter, no IPv4 address or an exception all give null, which makes
        /// BuildNetworkStatus return null.
        /// </summary>
        private string? GetLocalClientIp()
        {
            try
            {
                INetworkAdapter? activeInterface = null;
                if (ConnectedToTrustedRouter && trustedRouterAdapter != null)
                {
                    activeInterface = trustedRouterAdapter;
                    logger.Info("Using trusted router interface: " + activeInterface.Name);
                }
                else if (WebServerReachable)
                {
                    activeInterface = FindPhysicalAdapter();
                    logger.Info("Using physical network interface for web server: " + (activeInterface?.Name ?? "null"));
                }

                if (activeInterface == null)
                {
                    logger.Warn("Could not find a suitable network interface for determining local IP");
                    return null;
                }

                // Get IPv4 address from the found interface
                var ipv4Address = activeInterface.GetIpv4Address();
                if (ipv4Address != null)
                {
                    logger.Info($"Found local IP: {ipv4Address} on interface {activeInterface.Name} (Type: {activeInterface.InterfaceType})");
                    return ipv4Address.ToString();
                }

                logger.Warn("Could not find IPv4 address on the selected network interface");
                return null;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to get local client IP address");
                return null;
            }
        }

        /// <summary>
        /// Returns null when syncRoot is not acquired within 500 ms; a thread that already holds it
        /// enters at once. The name lookup order is: the router setting matching TrustedGatewayMac,
        /// then the server that answered last, then the first enabled server.
        /// </summary>
        public string? GetTrustedNetworkName()
        {
            if (!Monitor.TryEnter(syncRoot, 500))
            {
                logger.Warn($"Trusted-network name lock busy >{500}ms, returning null");
                return null;
            }
            try
            {
                if (!IsConnectedToTrustedNetwork())
                {
                    return null; // not the trusted network or callback is called but connection already reset
                }
                if (ConnectedToTrustedRouter)
                {
                    var macAddress = TrustedGatewayMac;
                    return trustedWiredSettings
                        .FirstOrDefault(x =>
                        {
                            byte[]? configuredMac = ParseMacAddress(x.MacAddress);
                            if (configuredMac == null)
                            {
                                return false;
                            }                                
                            // Settings are matched by their parsed MAC printed through
                            // BitConverter, so "aa:12:56:cd:57:1b" in the settings matches a
                            // stored "AA-12-56-CD-57-1B".
                            return BitConverter.ToString(configuredMac) == macAddress;
                        })?.Name;
                }

                var address = reachableServerAddress;
                if (address != null)
                {
                    var twa = trustedWebServers.FirstOrDefault(x => x.WebServer == address);
                    if (twa != null) return twa.Name;
                }

                return trustedWebServers.FirstOrDefault(x => x.IsEnabled)?.Name;
            }
            finally
            {
                Monitor.Exit(syncRoot);
            }
        }

        protected NetworkStatusBase? BuildNetworkStatus()
        {
            if (!IsConnectedToTrustedNetwork())
            {
                var untrustedNetworkStatus = new UntrustedNetworkStatus();
                untrustedNetworkStatus.IsTrusted = false;
                return untrustedNetworkStatus;
            }

            var trustedNetworkStatus = new TrustedNetworkStatus();
            trustedNetworkStatus.IsTrusted = true;
            // Both names refer to the same object, so the fields set below land on the returned
            // status.
            var channelStatusRequest = trustedNetworkStatus;
            channelStatusRequest.ClientIP = GetLocalClientIp();
            if (channelStatusRequest.ClientIP == null)
            {
                return null;
            }

            // Called under syncRoot from the pass, so the re-entrant lock is acquired at once
            // rather than timing out.
            channelStatusRequest.Name = GetTrustedNetworkName();
            channelStatusRequest.SwgEnabled = !SwgDisabled;
            return channelStatusRequest;
        }

        protected async Task<bool> SendStatusToSdpAsync(NetworkStatusBase? networkStatus)
        {
            // Cancel any prior subscription so a second send while still offline doesn't orphan the
            // first one (which would then fire stale and duplicate the network status to SDP).
            channelStateSubscription?.Dispose();
            channelStateSubscription = null;

            // A null Lazy or a null channel returns false without subscribing, so that status is
            // not sent later.
            if (sdpChannel == null || sdpChannel.Value == null)
            {
                logger.Warn("SDP v1 channel is not initialized. Cannot send trusted network status.");
                return false;
            }

            // When the channel is not Open, the status is held in the closure and sent once
            // OnChannelStateChanged sees Open. False is returned meanwhile.
            if (sdpChannel.Value.State != SdpChannelState.Open)
            {
                logger.Trace("SDP v1 channel is not open. Subscribing to state changes to send when open.");
                channelStateSubscription = sdpChannel.Value.CurrentAndFutureStates.Subscribe(state =>
                {
                    OnChannelStateChanged(state, networkStatus);
                });

                return false;
            }

            try
            {
                if (networkStatus == null)
                {
                    logger.Warn("Skipped sending trusted network status to SDP v1 because message was not constructed as it should.");
                    return false;
                }

                var channelStatusRequest = new ChannelStatusRequest
                {
                    TrustedNetwork = networkStatus
                };
                // The status is wrapped as TrustedNetwork in a ChannelStatusRequest and sent as
                // UTF-8 JSON in a ChannelStatusRequest message.
                var requestJson = JsonConvert.SerializeObject(channelStatusRequest);
                var bytes = Encoding.UTF8.GetBytes(requestJson);
                if (requestJson == null || bytes == null)
                {
                    logger.Error("Failed to serialize channel status request to JSON or convert to bytes. Not sending trusted network status to SDP.");
                    return false;
                }

                var code = SdpCode.ChannelStatusRequest;
                int d = 16777216;
                var sdpMessage = new DorlaTor.Core.Sdp.Message(
                    ref code,
                    ref bytes,
                    ref d);
                await sdpChannel.Value.Session.SendAsync(sdpMessage, default(CancellationToken));
                logger.Info("Sent trusted network status to SDP v1: " + requestJson);
                return true;
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to send trusted network status to SDP v1");
                return false;
            }
        }

        /// <summary>
        /// Ignores every state except Open. Each Open notification starts one send of the held
        /// status.
        /// </summary>
        private void OnChannelStateChanged(SdpChannelState state, NetworkStatusBase? networkStatus)
        {
            if (state != SdpChannelState.Open)
            {
                return;
            }
            logger.Info("SDP channel opened, sending trusted network status");
            SendStatusToSdpAsync(networkStatus).ContinueWith(OnSendCompleted);
        }

        /// <summary>
        /// Runs after a deferred send ends. On success it disposes whatever subscription is current
        /// at that moment.
        /// </summary>
        private void OnSendCompleted(Task<bool> sendTask)
        {
            if (sendTask.Result)
            {
                channelStateSubscription?.Dispose();
                channelStateSubscription = null;
            }
        }
    }
}
