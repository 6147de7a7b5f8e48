/*
 * Decides whether the machine is on a trusted network and reports the result. A network counts as
 * trusted if a gateway's ARP-resolved MAC address matches a configured wired-network MAC, or if a
 * configured HTTPS web server answers. Address-change events, SetIsEnabled and
 * SetWiredNetworkSettings all go through NetworkAddressChanged, which runs updateWiredEnvironment,
 * then changeTrustedEnvironment, then a status send, all under locker. RecheckTrustedNetwork runs
 * the same pass with CheckWebServers added before the verdict. The router check and the web-server
 * check each return early while the other kind of trust is held. Connect and disconnect events and
 * analytics run on a thread-pool task, and a status goes to the SDP v1 channel only when it
 * differs from the last one.
 */
using Ace;
using Heijden.Dns;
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
using DorlaTor.Core.WebApiForSmb;
using DorlaTor.Core.WebApiInterface;
using Service.Net.Dns;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TrustedNetworks
{
    /// <summary>
    /// The verdict in IsTrustedEnvironment is the OR of IsRouterTrusted (a gateway MAC matched) and
    /// IsWebServerValid (a web server answered). IsSwgDisabled is set by whichever check last ran
    /// to completion. The connect and disconnect handlers receive IsSwgDisabled.
    /// </summary>
    public class TrustedNetworkMonitor
    {
        /// <summary>
        /// The bool argument carries the SWG-disabled flag as the raiser reads it.
        /// </summary>
        public delegate void TrustedNetworkChangedHandler(object sender, bool swgDisabled);

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Used by each router scan; updateWiredEnvironment brackets all its Resolve calls between
        /// BeginResolve and EndResolve.
        /// </summary>
        private readonly ArpResolver arpResolver = new ArpResolver();

        /// <summary>
        /// Parsed byte forms of the enabled entries in trustedWiredNetworks, rebuilt by
        /// updateEnabledMacAddressList. Settings whose MAC is null or has a bad length are left
        /// out, so this list can be shorter than the settings list.
        /// </summary>
        private readonly List<byte[]> trustedWiredNetworkAddresses = new List<byte[]>();
        /// <summary>
        /// Settings as last passed to SetWiredNetworkSettings. SequenceEqual against this list
        /// decides whether new settings trigger a recheck, and it is searched again by MAC for the
        /// SWG flag and the network name.
        /// </summary>
        private readonly List<TrustedWiredNetworkSetting> trustedWiredNetworks = new List<TrustedWiredNetworkSetting>();

        /// <summary>
        /// Resolved on first use by SendNetworkStatusAsync, which treats a null Lazy or a null
        /// Value as an uninitialised channel.
        /// </summary>
        private readonly Lazy<ISdpChannel<SdpChannelState>> sdpChannelV1;
        /// <summary>
        /// Holds a pending status until the channel reaches Connected. It is disposed at the start
        /// of every send and again after a deferred send succeeds.
        /// </summary>
        private IDisposable sdpv1Subscription;

        private List<TrustedWebServer> trustedWebServers = new List<TrustedWebServer>();
        /// <summary>
        /// Rebuilt by every router scan that runs. It has one entry per adapter whose gateways
        /// resolved to at least one physical address, plus at most one entry with a null adapter
        /// for route-table gateways that no adapter reported.
        /// </summary>
        private List<GatewayCacheEntry> gatewayCaches = new List<GatewayCacheEntry>();

        /// <summary>
        /// Written only by changeTrustedEnvironment; read under locker by GetIsConnectedToTrusted.
        /// </summary>
        private bool IsTrustedEnvironment;

        /// <summary>
        /// Adapter of the cache entry whose gateway matched a trusted MAC. It is null when the
        /// match came from the route-table entry. GetLocalClientIp reads its IPv4 address while
        /// IsRouterTrusted is true.
        /// </summary>
        private INetworkAdapter currentWiredEnvironment;

        /// <summary>
        /// Occurs when the SWG-disabled state of the trusted network changes.
        /// </summary>
        private event TrustedNetworkChangedHandler OnTrustedStateChanged;

        /// <summary>
        /// Raised from a thread-pool task when the verdict goes from untrusted to trusted.
        /// </summary>
        private event TrustedNetworkChangedHandler OnTrustedNetworkConnected;

        /// <summary>
        /// Raised from a thread-pool task when the verdict goes from trusted to untrusted.
        /// </summary>
        private event TrustedNetworkChangedHandler OnTrustedNetworkDisconnected;

        private readonly IEventReportingSvc eventReportingSvc;

        protected readonly IAnalyticsReporter EventReporter;

        /// <summary>
        /// Gets a value indicating whether the SWG is disabled on the current trusted network.
        /// </summary>
        public bool GetSwgDisabled() => IsSwgDisabled;

        /// <summary>
        /// True only after a check found a trusted router or web server whose setting has
        /// SwgEnabled false. The router scan resets it to false when nothing matches, and the
        /// web-server check resets it when no server answers.
        /// </summary>
        protected bool IsSwgDisabled;

        /// <summary>
        /// MAC of the matched gateway in BitConverter form, such as AA-12-56-CD-57-1B. It is used
        /// in analytics events and to find the network name. updateWiredEnvironment does not clear
        /// it when no gateway matches.
        /// </summary>
        protected string CurrentMacAddress;

        /// <summary>
        /// Result of the last web-server check. While it is true, updateWiredEnvironment returns at
        /// once, so no router scan runs and IsRouterTrusted keeps its value.
        /// </summary>
        protected bool IsWebServerValid;

        /// <summary>
        /// Result of the last router scan. While it is true, CheckWebServers returns at once and
        /// IsWebServerValid keeps its value.
        /// </summary>
        protected bool IsRouterTrusted;

        /// <summary>
        /// Status that HasTrustedStatusChanged compares against. It is stored before the send is
        /// awaited, so a deferred or failed send still counts as the last status.
        /// </summary>
        protected NetworkStatusBase LastNetworkStatus;

        /// <summary>
        /// Route-table gateways from the last completed scan. Distinct is a deferred LINQ query, so
        /// it is re-evaluated over the generator's result each time this is enumerated.
        /// </summary>
        protected IEnumerable<IPAddress> GatewayAddresses;

        /// <summary>
        /// Represents the currently operational state of trusted networks.
        /// </summary>
        private bool enabled;

        /// <summary>
        /// Set from the isHeadless constructor argument. When true, any trusted MAC of the same
        /// length as a resolved gateway MAC counts as a match, so the byte comparison no longer
        /// decides trust.
        /// </summary>
        private bool automation;

        private TrustedServers.SelfProtectionHelper SelfProtectionHelper;

        private readonly SdpMessageSender sdpMessageSender;

        private readonly IConnectionDecisionEvaluator? _connectionDecisionEvaluator;

        /// <summary>
        /// Subscribes to address-change events straight away, but NetworkAddressChanged ignores
        /// them until SetIsEnabled(true) sets enabled. The web-server list starts empty until
        /// SetTrustedWebServers is called.
        /// </summary>
        public TrustedNetworkMonitor(
            AnalyticsReporter eventReporter,
            Lazy<ISdpChannel<SdpChannelState>> sdpChannelV1,
            SdpMessageSender? sdpMessageSender = null,
            TrustedServers.SelfProtectionHelper? selfProtection = null,
            bool isHeadless = false,
            IConnectionDecisionEvaluator? connectionDecisionEvaluator = null)
        {
            this.EventReporter = eventReporter;
            SelfProtectionHelper = selfProtection;
            this.sdpMessageSender = sdpMessageSender;
            this.sdpChannelV1 = sdpChannelV1;
            this.SubscribeNetworkChanges();
            this.automation = isHeadless;
            this._connectionDecisionEvaluator = connectionDecisionEvaluator;
        }

        /// <summary>
        /// Connected handlers run on a thread-pool thread after locker is released, and they
        /// receive IsSwgDisabled as read when the task runs.
        /// </summary>
        public void AddTrustedConnectedHandler(TrustedNetworkChangedHandler handler)
        {
            this.OnTrustedNetworkConnected += handler;
        }

        public void RemoveTrustedConnectedHandler(TrustedNetworkChangedHandler handler)
        {
            this.OnTrustedNetworkConnected -= handler;
        }

        public void AddTrustedDisconnectedHandler(TrustedNetworkChangedHandler handler)
        {
            this.OnTrustedNetworkDisconnected += handler;
        }

        public void RemoveTrustedDisconnectedHandler(TrustedNetworkChangedHandler handler)
        {
            this.OnTrustedNetworkDisconnected -= handler;
        }

        /// <summary>
        /// State-changed handlers run synchronously on the checking thread. When they are raised
        /// from a recheck or an address-change pass, locker is held, so a handler that blocks
        /// delays the whole pass.
        /// </summary>
        public void AddTrustedStateChangedHandler(TrustedNetworkChangedHandler handler)
        {
            this.OnTrustedStateChanged += handler;
        }

        public void RemoveTrustedStateChangedHandler(TrustedNetworkChangedHandler handler)
        {
            this.OnTrustedStateChanged -= handler;
        }

        /// <summary>
        /// Gets a value indicating whether the trusted networks functionality is enabled.
        /// </summary>
        public bool GetIsEnabled()
        {
            // since they are modified from different threads, need to lock
            lock (this.locker)
            {
                return this.enabled;
            }
        }

        /// <summary>
        /// Sets a value indicating whether the trusted networks functionality is enabled.
        /// </summary>
        public void SetIsEnabled(bool value)
        {
            // since they are modified from different threads, need to lock
            lock (this.locker)
            {
                Logger.Trace($"Switching enabled from {this.enabled} to {value}");

                // updateEnabledState returns true only on a switch from false to true. Only then
                // is a full pass run at once, so the verdict is known without waiting for the next
                // address change.
                if (this.updateEnabledState(value))
                {
                    Logger.Info("Checking network environment");
#pragma warning disable S1854 // Unused assignments should be removed
                    this.NetworkAddressChanged(this, null);
#pragma warning restore S1854 // Unused assignments should be removed
                }

                // Every call with false marks the trusted_networks provider KnownFalse, even when
                // the feature was already disabled.
                if (!value)
                {
                    _connectionDecisionEvaluator?.UpdateProviderState("trusted_networks", ProviderReadiness.KnownFalse);
                }
            }
        }

        /// <summary>
        /// Guards enabled, IsTrustedEnvironment and the settings lists. C# lock is re-entrant, so
        /// GetIsConnectedToTrusted and CheckWebServers can take it again on a thread that already
        /// holds it.
        /// </summary>
        private object locker = new object();

        /// <summary>
        /// Sets the list of trusted network settings.
        /// </summary>
        public void SetWiredNetworkSettings(TrustedWiredNetworkSetting[] value)
        {
            // since they are modified from different threads, need to lock
            lock (this.locker)
            {
                bool updateEnviroment = false;
                if (value != null)
                {
                    // SequenceEqual is order-sensitive, so the same settings in a new order count
                    // as a change and cause a recheck. A null array counts as a change only when
                    // settings are currently held, so null on an empty list does nothing.
                    updateEnviroment = !this.trustedWiredNetworks.SequenceEqual(value);
                }
                else
                {
                    updateEnviroment = this.trustedWiredNetworks.Count > 0;
                }

                if (updateEnviroment)
                {
                    //update the list
                    this.trustedWiredNetworks.Clear();
                    if (value != null)
                    {
                        this.trustedWiredNetworks.AddRange(value);
                    }
                    // MACs are re-parsed before the recheck so that updateWiredEnvironment matches
                    // against the new list.
                    this.updateEnabledMacAddressList();

                    //update the environment
#pragma warning disable S1854 // Unused assignments should be removed
                    this.NetworkAddressChanged(this, null);
#pragma warning restore S1854 // Unused assignments should be removed
                }
            }
        }

        /// <summary>
        /// Determines whether the current network environment is trusted.
        /// </summary>
        public bool GetIsConnectedToTrusted()
        {
            // since they are modified from different threads, need to lock
            lock (this.locker)
            {
                return this.IsTrustedEnvironment;
            }
        }

        /// <summary>
        /// Allows the OnTrustedNetworkConnected and OnTrustedNetworkDisconnected events to be triggerred.
        /// </summary>
        private void changeTrustedEnvironment(bool value)
        {
            bool temporaryConnected;

            // since they are modified from different threads, need to lock
            lock (this.locker)
            {

                // The old verdict is read under the lock. The task compares it with
                // IsTrustedEnvironment as read when the task runs: true→false raises the
                // disconnected path, false→true raises the connected path, and an unchanged value
                // raises neither.
                temporaryConnected = this.IsTrustedEnvironment;
                Logger.Info($"Initially connected to trusted network: {temporaryConnected} New value: {value}");
                this.IsTrustedEnvironment = value;

                // With an evaluator and the feature enabled, each verdict update marks the
                // provider KnownFalse whatever the new value is.
                if (_connectionDecisionEvaluator != null && this.enabled)
                {
                    // Update evaluator state when trusted environment changes
                    _connectionDecisionEvaluator?.UpdateProviderState("trusted_networks", ProviderReadiness.KnownFalse);
                }
            }

            // Analytics and handlers run on the thread pool, outside locker. Successive tasks from
            // quick verdict changes are not ordered with respect to each other.
            Task.Run(() =>
            {
                if (temporaryConnected && !this.IsTrustedEnvironment)
                {
                    Logger.Trace("Invoking OnTrustedNetworkDisconnected event");
                    // The untrusted event carries the MAC of the network being left and the SDP
                    // session id, or null if there is no message sender.
                    this.EventReporter.enqueueEvent(ReportingEventV2.BuildNetworkStatusUntrustedStartSingleEvent(DateTime.UtcNow, this.CurrentMacAddress, this.sdpMessageSender?.GetSessionId()));
                    this.OnTrustedNetworkDisconnected?.Invoke(this, this.IsSwgDisabled);
                }

                if (!temporaryConnected && this.IsTrustedEnvironment)
                {
                    Logger.Trace("Invoking OnTrustedNetworkConnected event");
                    // The name is web_server when CurrentMacAddress is null. The kind is router or
                    // web_server depending on IsRouterTrusted, and SWG is reported as enabled when
                    // IsSwgDisabled is false.
                    this.EventReporter.enqueueEvent(ReportingEvent.BuildOnpConnectedToEnvironment(this.CurrentMacAddress ?? "web_server", true, this.IsRouterTrusted ? "router" : "web_server", !this.IsSwgDisabled));
                    this.EventReporter.enqueueEvent(ReportingEventV2.BuildNetworkStatusTrustedStartSingleEvent(DateTime.UtcNow, this.CurrentMacAddress, this.sdpMessageSender?.GetSessionId()));

                    this.OnTrustedNetworkConnected?.Invoke(this, this.IsSwgDisabled);
                }
            });
        }

        /// <summary>
        /// Rechecks the network environment and returns whether it is trusted.
        /// </summary>
        /// <returns></returns>
        public virtual bool RecheckTrustedNetwork()
        {
            lock (this.locker)
            {
                Logger.Info($"Trusted networks enabled: {this.enabled}");

                if (this.enabled)
                {
                    // Unlike NetworkAddressChanged, this pass also runs CheckWebServers, so a
                    // reachable web server can make the network trusted here. Each check still
                    // skips itself while the other kind of trust is held.
                    this.updateWiredEnvironment();
                    this.CheckWebServers();
                    this.changeTrustedEnvironment(this.IsRouterTrusted || this.IsWebServerValid);

                    Logger.Info($"Manual recheck of network environment finished. Trusted: {this.GetIsConnectedToTrusted()}");

                    // The returned task is not awaited. The send runs synchronously up to its
                    // first await, so building and comparing the status happen under locker, and
                    // the rest completes later.
                    this.SendTrustedNetworkStatusAsync();

                    return this.GetIsConnectedToTrusted();
                }
                else
                {
                    // When disabled, state-changed handlers are told false if IsSwgDisabled is
                    // still set. The field itself is not changed here.
                    if (this.GetSwgDisabled())
                    {
                        this.RaiseTrustedStateChanged(false);
                    }

                    return false;
                }
            }
        }

        public async Task SendTrustedNetworkStatusAsync()
        {
            // A null status means the verdict is trusted but no local IPv4 address was found.
            // Nothing is sent and LastNetworkStatus is kept.
            var networkStatus = this.BuildNetworkStatus();
            if (networkStatus == null)
            {
                Logger.Warn("Cannot send trusted network status because message was not constructed properly.");
                return;
            }

            // Only a changed status is sent. The same trusted network seen again by a later pass
            // produces no message.
            if (this.HasTrustedStatusChanged(networkStatus))
            {
                Logger.Info("Trusted network status has changed, sending update.");
                this.LastNetworkStatus = networkStatus;
                await this.SendNetworkStatusAsync(networkStatus);
            }
            else
            {
                Logger.Info("Trusted network status hasn't changed, skipping send.");
            }
        }

        /// <summary>
        /// Worked cases: with no last status → true. Untrusted then untrusted → false. Trusted then
        /// untrusted → true. Trusted then trusted with the same ClientIP, Name and SwgEnabled →
        /// false; a new ClientIP → true. If either trusted status is not a TrustedNetworkStatus,
        /// the result is false.
        /// </summary>
        protected bool HasTrustedStatusChanged(NetworkStatusBase status)
        {
            if (this.LastNetworkStatus == null || this.LastNetworkStatus.IsTrusted != status.IsTrusted)
            {
                return true;
            }

            // Untrusted networks are the same
            if (!status.IsTrusted)
            {
                return false;
            }

            // Trusted networks have to be compared
            var oldTrusted = this.LastNetworkStatus as TrustedNetworkStatus;
            var curTrusted = status as TrustedNetworkStatus;

            if (oldTrusted != null && curTrusted != null)
            {
                return oldTrusted.ClientIP != curTrusted.ClientIP ||
                       oldTrusted.Name != curTrusted.Name ||
                       oldTrusted.SwgEnabled != curTrusted.SwgEnabled;
            }

            return false;
        }

        private void updateWiredEnvironment()
        {
            // While a web server is valid, the scan is skipped, and IsRouterTrusted and
            // IsSwgDisabled stay as they were.
            if (this.IsWebServerValid)
            {
                return;
            }

            // The provider stays Pending while gateways are resolved; changeTrustedEnvironment
            // later overwrites it.
            _connectionDecisionEvaluator?.UpdateProviderState("trusted_networks", ProviderReadiness.Pending);

            // Remembered so that OnTrustedStateChanged fires only when this scan flips the SWG
            // flag.
            var previousEnvironmentState = this.IsSwgDisabled;
            var networkInterfaces = this.GetAllInterfaces();
            // remoteReflections is a reusable batch for one Resolve call. remoteReflectionSet
            // collects every adapter gateway, so the route-table pass asks ARP only about gateways
            // that no adapter reported.
            var remoteReflections = new List<IPAddress>();
            var remoteReflectionSet = new HashSet<IPAddress>();
            int? tapDeviceIndex = null;

            Logger.Info($"Number of available network interfaces: {networkInterfaces.Length}");

            this.gatewayCaches.Clear();

            Logger.Info("Starting physical addresses resolving");
            this.arpResolver.BeginResolve();
            try
            {
                foreach (INetworkAdapter adapter in networkInterfaces)
                {
                    // Adapters with a negative IPv4 index are skipped, together with their
                    // gateways.
                    if (adapter.Ipv4Index < 0)
                    {
                        continue;
                    }

                    // The TAP adapter's gateways are not resolved. Its interface index is kept and
                    // passed to GenerateList below.
                    if (adapter.Description.StartsWith("TAP-Windows Adapter"))
                    {
                        if (adapter.TryGetNetworkInterfaceIndex(out int tapIfIndex))
                            tapDeviceIndex = tapIfIndex;
                        continue;
                    }

                    IReadOnlyList<IPAddress> gatewayAddresses = adapter.GatewayAddresses;
                    if (gatewayAddresses.Count == 0)
                    {
                        continue;
                    }
                    Logger.Info($"Found matching interface ({adapter.Description ?? string.Empty}) with {gatewayAddresses.Count} gateways");

                    try
                    {
                        foreach (var gw in gatewayAddresses)
                        {
                            remoteReflections.Add(gw);
                            remoteReflectionSet.Add(gw);
                        }

                        // Each Resolve call gets only this adapter's gateways, so the resulting
                        // entry is tied to the right adapter.
                        var gatewayPhysicalAddresses = this.arpResolver.Resolve(remoteReflections);
                        Logger.Info($"Resolved {gatewayPhysicalAddresses.Count} physical addresses for {adapter.Description ?? string.Empty} adapter");


                        if (gatewayPhysicalAddresses.Count > 0)
                        {
                            GatewayCacheEntry entry = new GatewayCacheEntry(adapter, gatewayPhysicalAddresses);
                            this.gatewayCaches.Add(entry);
                        }
                    }
                    finally
                    {
                        // The batch is emptied even if Resolve throws, so the next adapter starts
                        // with an empty batch. A throw still leaves the loop and reaches the outer
                        // finally.
                        remoteReflections.Clear();
                    }
                }

                var addressGenerator = new AdapterAddressGenerator();
                // Route-table gateways already reported by an adapter are skipped. The rest are
                // resolved together into one entry with a null adapter.
                this.GatewayAddresses = addressGenerator.GenerateList(tapDeviceIndex).Distinct();
                foreach (IPAddress reflection in this.GatewayAddresses)
                {
                    if (!remoteReflectionSet.Contains(reflection))
                    {
                        remoteReflections.Add(reflection);
                    }
                }

                if (remoteReflections.Any())
                {
                    var gatewayPhysicalAddresses = this.arpResolver.Resolve(remoteReflections);
                    Logger.Info($"Resolved {gatewayPhysicalAddresses.Count} physical addresses for gateways not linked to adapters ({string.Join(',', remoteReflections)})");

                    if (gatewayPhysicalAddresses.Count > 0)
                    {
                        GatewayCacheEntry entry = new GatewayCacheEntry(null, gatewayPhysicalAddresses);
                        this.gatewayCaches.Add(entry);
                    }
                }
            }
            finally
            {
                // EndResolve runs even when resolving throws. The exception then leaves the method
                // before evaluation, so IsRouterTrusted and IsSwgDisabled keep their earlier
                // values.
                this.arpResolver.EndResolve();
            }

            bool isAvailable = false;
            bool gotRandomPhysicalAddress = false;
            // Resolved gateways are checked in cache order, adapter entries first and the
            // route-table entry last. The first gateway that matches a trusted MAC wins, and the
            // three breaks end the search.
            foreach (GatewayCacheEntry gatewayCacheEntry in this.gatewayCaches)
            {
                for (int i = 0; i < gatewayCacheEntry.Count; i++)
                {
                    // All-zero addresses are skipped. gotRandomPhysicalAddress records that at
                    // least one non-zero address was seen, and it is only logged.
                    if (!gatewayCacheEntry.GetEntryByIndex(i).Item2.All(singleByte => singleByte == 0))
                    {
                        gotRandomPhysicalAddress = true;
                        foreach (byte[] entry in this.trustedWiredNetworkAddresses)
                        {
                            // Either the mac addresses must match or our override config flag must be set
                            Logger.Trace("Trusted check for address " + BitConverter.ToString(gatewayCacheEntry.GetEntryByIndex(i).Item2) + " ...");
                            // Lengths must be equal before bytes are compared. For example, a
                            // 6-byte gateway MAC AA-12-56-CD-57-1B is compared only with 6-byte
                            // trusted entries, and a hit sets CurrentMacAddress to that string.
                            if (entry.Length == gatewayCacheEntry.GetEntryByIndex(i).Item2.Length)
                            {
                                // isAvailable is overwritten for each same-length entry, but a
                                // true value breaks out at once, so a later non-matching entry
                                // cannot undo a match.
                                isAvailable = entry.SequenceEqual(gatewayCacheEntry.GetEntryByIndex(i).Item2) || this.automation;
                                if (isAvailable)
                                {
                                    this.CurrentMacAddress = BitConverter.ToString(gatewayCacheEntry.GetEntryByIndex(i).Item2);
                                    //determine if we need to turn off the SWG on this network
                                    this.IsSwgDisabled = this.trustedWiredNetworks.FirstOrDefault(x => entry.SequenceEqual(this.convertMacAddressToBytes(x.MacAddress)))?.SwgEnabled == false;
                                    this.currentWiredEnvironment = gatewayCacheEntry.getAdapter();
                                    if (!this.IsSwgDisabled)
                                    {
                                        break;
                                    }

                                    Logger.Trace("Trusted network " + BitConverter.ToString(gatewayCacheEntry.GetEntryByIndex(i).Item2) + " found and SWG should be disabled...");
                                    break;
                                }
                            }
                        }

                        if (isAvailable)
                        {
                            break;
                        }
                    }
                }

                if (isAvailable)
                {
                    break;
                }
            }

            Logger.Info($"Trusted networks: environment recheck --> available: {isAvailable} any network available {gotRandomPhysicalAddress}");
            // Without a match, the SWG flag goes back to false, so SWG is not left disabled on an
            // untrusted network.
            if (!isAvailable)
            {
                if (this.IsSwgDisabled)
                {
                    this.IsSwgDisabled = false;
                }
            }

            if (previousEnvironmentState != this.IsSwgDisabled)
            {
                // For example, if the scan moves from a network with SWG off to an untrusted one,
                // handlers receive false here.
                this.OnTrustedStateChanged?.Invoke(this, this.IsSwgDisabled);
            }

            // Only the router flag is set here. The combined verdict is set afterwards by the
            // caller through changeTrustedEnvironment.
            this.IsRouterTrusted = isAvailable;
        }

        /// <summary>
        /// Runs for NetworkChange events and is called directly by SetIsEnabled and
        /// SetWiredNetworkSettings. It checks routers only, so IsWebServerValid from an earlier
        /// CheckWebServers is reused unchanged in the verdict.
        /// </summary>
        private void NetworkAddressChanged(object sender, EventArgs e)
        {
            lock (this.locker)
            {
                if (!this.enabled)
                {
                    return;
                }

                Logger.Info("Received network address change event");
                this.updateWiredEnvironment();
                this.changeTrustedEnvironment(this.IsRouterTrusted || this.IsWebServerValid);
                // Not awaited. Building the status happens under locker and the SDP send completes
                // later.
                this.SendTrustedNetworkStatusAsync();
            }
        }

        public void CheckWebServers()
        {
            // Skipped while a router is trusted, so a router match keeps priority over web
            // servers.
            if (this.IsRouterTrusted)
            {
                return;
            }

            _connectionDecisionEvaluator?.UpdateProviderState("trusted_networks", ProviderReadiness.Pending);

            var serversToCheck = new List<(string, bool)>();

            lock (this.locker)
            {
                // Enabled servers are copied under locker, so the check works on a snapshot of the
                // list.
                serversToCheck = this.trustedWebServers
                  .Where(x => x.IsEnabled)
                  .Select(x => (x.WebServer, x.SwgEnabled))
                  .ToList();
            }

            // Blocks the caller until a server answers or all checks end. When called from
            // RecheckTrustedNetwork, locker is held for that whole time.
            var result = this.CheckAllWebServersAsync(serversToCheck).GetAwaiter().GetResult();
            this.IsWebServerValid = result.Item1;
            var wasSwgDisabled = this.IsSwgDisabled;
            // Example: (true, false) makes IsWebServerValid and IsSwgDisabled true; (true, true)
            // gives valid with SWG enabled; (false, anything) gives both false.
            this.IsSwgDisabled = result.Item1 && !result.Item2;
            if (wasSwgDisabled != this.IsSwgDisabled)
            {
                RaiseTrustedStateChanged(this.IsSwgDisabled);
            }
        }

        public void RaiseTrustedStateChanged(bool value)
        {
            this.OnTrustedStateChanged?.Invoke(this, value);
        }

        private async Task<(bool, bool)> isWebServerAddressReachable(string serverAddress, bool swgEnabled, CancellationToken token)
        {
            DateTime startTime = DateTime.Now; // Start timestamp

            // Settings are looked up by address. With duplicate addresses, the first entry's
            // certificate settings apply to every check of that address.
            var trustedWebServer = trustedWebServers.FirstOrDefault(x => x.WebServer == serverAddress);
            Logger.Trace($"Checking https server availability: Name:{trustedWebServer.Name} Enabled:{trustedWebServer.IsEnabled} Bypass cert:{trustedWebServer.BypassCertificate} Cert empty:{string.IsNullOrEmpty(trustedWebServer.Certificate)}");

            // A certificate that is configured and not bypassed sends the check to
            // SelfProtectionHelper. Otherwise a plain HTTPS availability call decides.
            if (!trustedWebServer.BypassCertificate && !string.IsNullOrEmpty(trustedWebServer.Certificate))
            {
                try
                {
                    bool success = await SelfProtectionHelper.SetTrustedServerAsync(serverAddress, token);
                    Logger.Info($"Https server certification validation result: {success}");
                    SendEvent(startTime, serverAddress, success, true);
                    return (success, swgEnabled);
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "Exception during https server's certificate validation");
                    SendEvent(startTime, serverAddress, false, true);
                    // Each outcome reports one analytics event with the elapsed time. A failure is
                    // reported as unsuccessful and then rethrown, so the caller sees a faulted
                    // task.
                    throw;
                }
            }
            else
            {
                try
                {
                    // Make an HTTPS call to the Web Server address to determine network trusted status
                    SmbWebApiClient webApiClient = WebApi.NewSmbWebApiClient(this.eventReportingSvc);
                    RequestOptions requestOptions = null;
                    bool success = webApiClient.IsWebServerAvailable(serverAddress, 5000, token, ref requestOptions);
                    SendEvent(startTime, serverAddress, success, false);
                    Logger.Info($"Https server availability (without cert) result: {success}.");
                    return (success, swgEnabled);
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "Exception during Https server availability check");
                    SendEvent(startTime, serverAddress, false, false);
                    throw;
                }
            }

        }

        private void SendEvent(DateTime startTime, string serverAddress, Boolean success, Boolean validCert)
        {
            // Both ends use local DateTime.Now. validCert tells which branch ran: true means
            // certificate validation.
            TimeSpan duration = DateTime.Now - startTime; // Calculate duration
            this.EventReporter.enqueueEvent(ReportingEvent.BuildTrustedNetworkHttpsServerEvent(duration, success, validCert, serverAddress));
        }

        /// <summary>
        /// Starts one check per server and handles the checks in completion order. The first result
        /// whose Item1 is true cancels the shared token and is returned. Results that are false,
        /// faulted or cancelled are removed and the loop continues. An empty list, or no success,
        /// returns (false, true), which CheckWebServers turns into invalid with SWG enabled.
        /// </summary>
        protected async Task<(bool, bool)> CheckAllWebServersAsync(List<(string, bool)> servers)
        {
            var tokenSource = new CancellationTokenSource();

            var tasks = servers.Select(server =>
                this.isWebServerAddressReachable(server.Item1, server.Item2, tokenSource.Token)).ToList();

            while (tasks.Count > 0)
            {
                var completedTask = await Task.WhenAny(tasks);

                try
                {
                    // Result rethrows a faulted task's exception wrapped in AggregateException,
                    // and the general catch logs it.
                    if (completedTask.Result.Item1)
                    {
                        // Cancel pending tasks if a valid result is found
                        tokenSource.Cancel();
                        return completedTask.Result;
                    }
                }
                catch (TaskCanceledException)
                {
                }

                catch (Exception e)
                {

                    Logger.Warn(e, "Exception catched, removing task");
                }
                finally
                {
                    // The finished task is removed whatever happened, so each task is awaited only
                    // once and the loop ends when the list is empty.
                    tasks.Remove(completedTask);
                }

                if (tokenSource.Token.IsCancellationRequested)
                {
                    // If cancellation is requested and no valid result was found yet, 
                    // it means all tasks either threw exceptions or cancellations
                    break;
                }
            }

            // If loop exits without returning, it indicates failure
            return (false, true);
        }

        public void SetTrustedWebServers(List<TrustedWebServer> value)
        {
            // The caller's list object itself is kept and shared with SelfProtectionHelper, so
            // both see later changes the caller makes to it.
            this.trustedWebServers = value;
            this.SelfProtectionHelper.TrustedWebServers = value;
        }

        protected virtual void SubscribeNetworkChanges()
        {
            NetworkChange.NetworkAddressChanged += NetworkAddressChanged;
        }

        private void unregisterForNetworkAdressChanges()
        {
            NetworkChange.NetworkAddressChanged -= NetworkAddressChanged;
        }

        /// <summary>
        /// Acts only on a real change. Disabling unsubscribes from address events, and if the
        /// verdict was trusted, clears IsRouterTrusted and sets the verdict to false, which raises
        /// the disconnected event. Enabling subscribes and returns true to request an immediate
        /// pass.
        /// </summary>
        private bool updateEnabledState(bool value)
        {
            var initialCheck = false;
            if (this.enabled != value)
            {
                //If we make a change
                this.enabled = value;
                if (!this.enabled)
                {
                    // Disable events
                    this.unregisterForNetworkAdressChanges();
                    if (this.GetIsConnectedToTrusted())
                    {
                        this.IsRouterTrusted = false;
                        this.changeTrustedEnvironment(false);
                    }
                }
                else
                {
                    //Restart
                    this.SubscribeNetworkChanges();
                    initialCheck = true;
                }
            }

            return initialCheck;
        }

        /// <summary>
        /// Converts a hex MAC Address (format: AA-12-56-CD-57-1B or AA:12:56:CD:57:1B or AA1256CD571B) to a byte array
        /// </summary>
        /// <param name="hexMac">The MAC address to be converted.</param>
        /// <returns>A byte representation of the provided hex MAC address.</returns>
        private byte[] convertMacAddressToBytes(string hexMac)
        {
            if (hexMac == null)
            {
                return null;
            }

            var emptySeparators = hexMac.Trim().Replace("-", String.Empty).Replace(":", String.Empty).ToLower();

            // drop invalid values
            if (emptySeparators.Length % 2 != 0 || emptySeparators.Length < 6 || emptySeparators.Length > 32)
            {
                return null;
            }

            byte[] bytes = new byte[emptySeparators.Length / 2];

            int strIndex = 0;
            int byteIndex = 0;
            while (strIndex < emptySeparators.Length)
            {
                // split two characters at a time and convert to byte from hex string
                // 16 specifies hexadecimal
                bytes[byteIndex] = Convert.ToByte(emptySeparators.Substring(strIndex, 2), 16);

                strIndex += 2;
                byteIndex++;
            }
            return bytes;
        }

        private void updateEnabledMacAddressList()
        {
            // Disabled settings and unparsable MACs are dropped. The stored list is replaced only
            // after parsing ends, so an exception during parsing leaves the old list in place.
            var enabledAddresses = new List<byte[]>();
            this.trustedWiredNetworks.ForEach(
                setting =>
                {
                    if (setting.Enabled)
                    {
                        byte[] address = this.convertMacAddressToBytes(setting.MacAddress);
                        if (address != null)
                        {
                            enabledAddresses.Add(address);
                        }
                    }
                });
            this.trustedWiredNetworkAddresses.Clear();
            this.trustedWiredNetworkAddresses.AddRange(enabledAddresses);
        }

        /// <summary>
        /// Gets the network interfaces that are up.
        /// </summary>
        /// <returns>A list of network interfaces.</returns>
        private INetworkAdapter[] GetAllInterfaces()
        {
            // Only adapters that are operationally Up take part in a router scan.
            return NetworkInterfaceHelper.GetAllInterfaces(adapter =>
            {
                return adapter.OperationalStatus == OperationalStatus.Up;
            });
        }

        private bool IsPhysicalGatewayAdapter(INetworkAdapter adapter)
        {
            // Selects adapters that are Up, not loopback, tunnel or PPP, and have both a gateway
            // and a DNS server. It is used when trust comes from a web server.
            return adapter.OperationalStatus == OperationalStatus.Up
                && adapter.InterfaceType != NetworkInterfaceType.Loopback
                && adapter.InterfaceType != NetworkInterfaceType.Tunnel
                && adapter.InterfaceType != NetworkInterfaceType.Ppp
                && adapter.GatewayAddresses.Count > 0
                && adapter.DnsAddresses.Count > 0;
        }

        private INetworkAdapter GetPhysicalGatewayAdapter()
        {
            INetworkAdapter[] availableAdapters = NetworkInterfaceHelper.GetAllInterfaces(this.IsPhysicalGatewayAdapter);

            if (availableAdapters.Length > 1)
            {
                Logger.Warn($"Found multiple matching interfaces: ({availableAdapters.Length}), using the lowest metric one with a gateway.");
            }

            // Ipv4Index is the ordering key, and adapters without IPv4 sort last through
            // int.MaxValue. With no matching adapter, the result is null.
            return availableAdapters.OrderBy(adapter => GetAdapterMetric(adapter)).FirstOrDefault();
        }

        private int GetAdapterMetric(INetworkAdapter adapter)
        {
            if (adapter.Ipv4Index < 0)
            {
                return int.MaxValue;
            }
            return adapter.Ipv4Index;
        }

        /// <summary>
        /// Router trust uses the adapter that matched. Web-server trust picks a physical gateway
        /// adapter. Any exception is logged and null is returned, and null makes BuildNetworkStatus
        /// return null.
        /// </summary>
        private string? GetLocalClientIp()
        {
            try
            {
                // Find the appropriate network interface based on trusted status
                INetworkAdapter? targetAdapter = null;

                // If trusted network via router
                if (this.IsRouterTrusted && this.currentWiredEnvironment != null)
                {
                    targetAdapter = this.currentWiredEnvironment;
                    Logger.Info("Using trusted router interface: " + targetAdapter.Name);
                }
                // If trusted network via web server
                else if (this.IsWebServerValid)
                {
                    targetAdapter = this.GetPhysicalGatewayAdapter();
                    Logger.Info("Using physical network interface for web server: " + (targetAdapter?.Name ?? "null"));
                }

                if (targetAdapter == null)
                {
                    Logger.Warn("Could not find a suitable network interface for determining local IP");
                    return null;
                }

                // Get the IP address from the selected interface
                var ipAddress = targetAdapter.GetIpv4Address();
                if (ipAddress != null)
                {
                    Logger.Info($"Found local IP: {ipAddress} on interface {targetAdapter.Name} (Type: {targetAdapter.InterfaceType})");
                    return ipAddress.ToString();
                }

                Logger.Warn("Could not find IPv4 address on the selected network interface");
                return null;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to get local client IP address");
                return null;
            }
        }

        /// <summary>
        /// An untrusted status carries only IsTrusted false. A trusted one needs a client IP, a
        /// name and the SWG flag.
        /// </summary>
        protected NetworkStatusBase? BuildNetworkStatus()
        {
            if (!this.GetIsConnectedToTrusted())
            {
                return new UntrustedNetworkStatus() { IsTrusted = false };
            }
            var status = new TrustedNetworkStatus() { IsTrusted = true };
            status.ClientIP = GetLocalClientIp();
            if (status.ClientIP == null)
            {
                return null;
            }

            if (this.IsRouterTrusted)
            {
                // The network is named after the setting whose parsed MAC, printed by
                // BitConverter, equals CurrentMacAddress. Name stays null if no setting matches.
                var networkSetting = this.trustedWiredNetworks.FirstOrDefault(x =>
                {
                    var macBytes = this.convertMacAddressToBytes(x.MacAddress);
                    return macBytes != null && BitConverter.ToString(macBytes) == this.CurrentMacAddress;
                });
                status.Name = networkSetting?.Name;
            }
            else
            {
                // Web-server trust takes the first enabled server's name in list order.
                status.Name = this.trustedWebServers.FirstOrDefault(x => x.IsEnabled)?.Name;
            }

            status.SwgEnabled = !this.IsSwgDisabled;
            return status;
        }

        protected async Task<bool> SendNetworkStatusAsync(NetworkStatusBase networkStatus)
        {
            // Unregister old subscription
            this.sdpv1Subscription?.Dispose();
            this.sdpv1Subscription = null;

            if (this.sdpChannelV1 == null || this.sdpChannelV1.Value == null)
            {
                Logger.Warn("SDP v1 channel is not initialized. Cannot send trusted network status.");
                return false;
            }

            // When the channel is not Connected, the status is held in the closure and sent when
            // OnSdpChannelStateChanged sees Connected. False is returned meanwhile.
            if (this.sdpChannelV1.Value.State != SdpChannelState.Connected)
            {
                Logger.Trace("SDP v1 channel is not open. Subscribing to state changes to send when open.");
                void OnStateChange(SdpChannelState state)
                {
                    this.OnSdpChannelStateChanged(state, networkStatus);
                }

                this.sdpv1Subscription = this.sdpChannelV1.Value.CurrentAndFutureStates.Subscribe(OnStateChange);
                return false;
            }

            try
            {
                if (networkStatus == null)
                {
                    Logger.Warn("Skipped sending trusted network status to SDP v1 because message was not constructed as it should.");
                    return false;
                }

                var channelStatusRequest = new ChannelStatusRequest
                {
                    TrustedNetwork = networkStatus
                };

                // The status is wrapped as TrustedNetwork in a ChannelStatusRequest and sent as
                // UTF-8 JSON in an UPD_CH_STAT message.
                string? json = JsonConvert.SerializeObject(channelStatusRequest);
                var data = Encoding.UTF8.GetBytes(json);
                if (json == null || data == null)
                {
                    Logger.Error("Failed to serialize channel status request to JSON or convert to bytes. Not sending trusted network status to SDP.");
                    return false;
                }

                SdpCode mnv = SdpCode.UPD_CH_STAT;
                int str8BytesDataType = 16777216;
                var message = new Message(ref mnv, ref data, ref str8BytesDataType);

                await this.sdpChannelV1.Value.Session.SendAsync(message);
                Logger.Info($"Sent trusted network status to SDP v1: {json}");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to send trusted network status to SDP v1");
                return false;
            }
        }

        /// <summary>
        /// Runs after a deferred send ends. On success it disposes whatever subscription is current
        /// at that moment.
        /// </summary>
        private void OnStatusSent(Task<bool> t)
        {
            if (t.Result)
            {
                this.sdpv1Subscription?.Dispose();
                this.sdpv1Subscription = null;
            }
        }

        /// <summary>
        /// Ignores every state except Connected. Each Connected notification starts one send of the
        /// held status.
        /// </summary>
        private void OnSdpChannelStateChanged(SdpChannelState state, NetworkStatusBase networkStatus)
        {
            if (state == SdpChannelState.Connected)
            {
                Logger.Info("SDP channel opened, sending trusted network status");
                this.SendNetworkStatusAsync(networkStatus).ContinueWith(this.OnStatusSent);
            }
        }
    }
}
