/*
 * Keeps a firewall kill switch in step with VPN connection state. While a connection is being set
 * up, it blocks traffic except to a few allowed addresses, and it lifts that block once the
 * connection reaches Connected. Subscribe hooks a connection's gateway, state and (for OpenVPN
 * clients) network-change events. Each handler adds or removes rules through NetfilterRuleManager
 * and mirrors them in activeRules. Rules carry the group label "KillSwitch_1", except the
 * always-on set built on disconnect, labelled "KillSwitch_2", which ClearRules can leave in place.
 * Every rule set reads the address fields at the moment it is built, so an address left null is
 * simply omitted.
 */
using EventReporting;
using EventSubscriptions;
using MetadataLabels;
using Netfilter.Firewall;
using NetworkEvents;
using NLog;
using OpenVpnConnector;
using DorlaTor.Core;
using DorlaTor.Core.EventReporters;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Misc.Dns;
using DorlaTor.Core.Vpn;
using DorlaTor.Service;
using DorlaTor.Service.NetworkFiltering;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using VpnControl;
using VpnEvents;
using ConfigurationManager = DorlaTor.Core.ConfigurationManager;

namespace KillSwitch
{
    public class KillSwitchManager
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Learned from the connection's gateway-changed event and read by EnableRules; while it is
        /// null, no VPN server allow rules are built.
        /// </summary>
        private IPAddress vpnServerAddress;
        private IPAddress sdpServerAddress;
        private IPAddress hostAddress;
        private IPAddress apiAddress;
        /// <summary>
        /// Local mirror of the rules this instance has put in the firewall, with allow rules
        /// inserted at the front and block rules appended, matching their prepend order. ClearRules
        /// and the network-change handler swap it out with Interlocked.Exchange.
        /// </summary>
        private List<ILabeled> activeRules = new List<ILabeled>();
        private bool isEnabled;

        /// <summary>
        /// Static, so this lock and the rulesApplied flag are shared by every instance in the
        /// process, not kept per connection.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private IEventRegistry eventRegistry;

        /// <summary>
        /// Set by the first EnableRules call so its start event is reported once. It is reset only
        /// by a successful ClearRules while isEnabled is true, so a failed enable leaves it set.
        /// </summary>
        private static bool rulesApplied = false;

        private EventReporterBase eventReporter;

        public KillSwitchManager(IEventRegistry eventRegistry, EventReporterBase eventReporter)
        {
            this.eventRegistry = eventRegistry;
            this.eventReporter = eventReporter;
        }

        /// <summary>
        /// Reads as false and ignores writes on systems older than Windows 7, so the Subscribe
        /// handlers that check it skip their work there.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                if (!WinVersions.IsWin7OrHigher)
                {
                    return false;
                }
                return isEnabled;
            }
            set
            {
                if (!WinVersions.IsWin7OrHigher)
                {
                    return;
                }
                isEnabled = value;
            }
        }

        public void SetSdpServerAddress(string address)
        {
            Logger.Trace("Set sdp server address = " + address);
            // Throws on a string that is not a valid IP address, leaving the previous value in
            // place.
            sdpServerAddress = IPAddress.Parse(address);
        }

        public void SetHostAddress(string address)
        {
            Logger.Trace("Set host address = " + address);
            hostAddress = IPAddress.Parse(address);
            try
            {
                // The API host comes from the WebApi.Host setting and is resolved to its first
                // IPv4 address. On failure, only the warning below is logged and apiAddress keeps
                // what it held before (null on the first call).
                apiAddress = ResolveIpv4Address(new Uri(ConfigurationManager.AppSettings["WebApi.Host"]).DnsSafeHost);
            }
            catch (Exception exception)
            {
                Logger.Warn(exception, "Unable to resolve api address " + ConfigurationManager.AppSettings["WebApi.Host"]);
            }
            // These allow rules are prepended to the firewall at once, ahead of any block-all rule
            // already in place. They also go to the front of activeRules, so it is non-empty and a
            // later ClearRules removes their group.
            var rules = new List<ILabeled>();
            if (apiAddress != null)
            {
                var allowRule = NetfilterRuleManager.CreateAllowRule(apiAddress, 0, "KillSwitch_1");
                activeRules.Insert(0, allowRule);
                rules.Add(allowRule);
            }
            if (hostAddress != null)
            {
                var allowRule = NetfilterRuleManager.CreateAllowRule(hostAddress, 0, "KillSwitch_1");
                activeRules.Insert(0, allowRule);
                rules.Add(allowRule);
            }
            if (rules.Count > 0)
            {
                NetfilterRuleManager.ApplyRules(rules, true);
            }
        }


        /// <summary>
        /// Builds the connecting-phase rules under SyncRoot: allow rules first, prepended, then a
        /// block-all rule appended, so allowed traffic is matched before the block. On any failure
        /// it logs, reports a failed event and rethrows to the state-change handler.
        /// </summary>
        private void EnableRules()
        {
            lock (SyncRoot)
            {
                // Only the first call after a clear reports the start event; a repeated Connecting
                // state re-adds the rules without another start event.
                if (!rulesApplied)
                {
                    rulesApplied = true;
                    eventReporter.ReportEvent
                    (
                        ReportingEventV2.BuildNetworkKillSwitchEnableStartEvent(DateTime.UtcNow)
                    );
                }
                try
                {
                    var allowRules = new List<ILabeled>();
                    if (vpnServerAddress != null)
                    {
                        allowRules.Add(NetfilterRuleManager.CreateAllowRule(vpnServerAddress, 0, "KillSwitch_1"));
                        // The second server rule targets port 80 at the application layer in both
                        // directions, alongside the any-port rule above.
                        allowRules.Add(NetfilterRuleManager.CreateAllowRule(vpnServerAddress, 80, "KillSwitch_1", null, NfRuleLayerLevel.Application, NfRuleDirection.Both));
                    }
                    if (hostAddress != null)
                    {
                        allowRules.Add(NetfilterRuleManager.CreateAllowRule(hostAddress, 0, "KillSwitch_1"));
                    }
                    // Port 53 is the DNS port; this rule is built with a null address rather than
                    // a specific server.
                    allowRules.Add(NetfilterRuleManager.CreateAllowRule(null, 53, "KillSwitch_1"));
                    activeRules.InsertRange(0, allowRules);
                    // Allow rules go in with prepend true and the block-all with prepend false, so
                    // in the firewall the allows sit before the block, as in activeRules.
                    NetfilterRuleManager.ApplyRules(allowRules, prepend: true);
                    IList<ILabeled> blockAllRules = CreateBlockAllRules("KillSwitch_1");
                    activeRules.AddRange(blockAllRules);
                    NetfilterRuleManager.ApplyRules(blockAllRules, prepend: false);
                    eventReporter.ReportEvent
                    (
                        ReportingEventV2.BuildNetworkKillSwitchEnableEndEvent(DateTime.UtcNow)
                    );
                }
                catch (Exception exception)
                {
                    Logger.Error(exception, "Failed to enable Kill Switch rules");
                    eventReporter.ReportEvent
                    (
                        ReportingEventV2.BuildNetworkKillSwitchEnableFailedEvent(DateTime.UtcNow, ErrorExtractor.Get(KillSwitchError.AddRules))
                    );
                    throw;
                }
            }
        }

        /// <summary>
        /// Wires handlers onto the connection that read and change this instance's address and rule
        /// fields.
        /// </summary>
        public void Subscribe(IVpnConnection connection)
        {
            // Records the resolved VPN server address, unless the kill switch is off or split
            // tunneling is active with settings. It then prepends an any-port allow rule for it,
            // so an active block-all does not cut off the server.
            Action<IpAddressEventArgs> onGatewayChanged = delegate (IpAddressEventArgs args)
            {
                if (!IsEnabled)
                {
                    Logger.Info("Skipped KillSwitch VpnServerAddressResolved handling since the KillSwitch is disabled");
                }
                else if (connection.GetVpnConfig().SplitTunnelingEnabled && connection.GetVpnConfig().HasSplitTunnelingSettings())
                {
                    Logger.Info("Skipped KillSwitch VpnServerAddressResolved handling since Split Tunneling is enabled.");
                }
                else
                {
                    vpnServerAddress = args.GetAddress();
                    if (vpnServerAddress == null)
                    {
                        Logger.Warn("Could not resolve vpn server ip address");
                    }
                    else
                    {
                        var rule = NetfilterRuleManager.CreateAllowRule(vpnServerAddress, 0, "KillSwitch_1");
                        activeRules.Insert(0, rule);
                        NetfilterRuleManager.ApplyRules(new List<ILabeled> { rule }, prepend: true);
                    }
                }
            };
            // Combines with any existing gateway handler rather than replacing it.
            connection.SetGatewayChanged(connection.GetGatewayChanged() + onGatewayChanged);
            // Connecting or ConnectingAfterDisconnect applies the rules, Connected removes them,
            // and Disconnected removes them while optionally leaving the always-on set.
            connection.AddStateChanged(delegate (object sender, VpnStateChangedEventArgs args)
            {
                if (!IsEnabled)
                {
                    Logger.Info("Skipped KillSwitch OnConnectionStateChanged handling since the KillSwitch is disabled");
                }
                else 
                {
                    if (connection.GetVpnConfig().SplitTunnelingEnabled && connection.GetVpnConfig().HasSplitTunnelingSettings())
                    {

                        // With split tunneling on, rules left from an earlier non-split session
                        // are cleared; a set rulesApplied or a non-empty activeRules marks that
                        // some may still be in the firewall.
                        if (rulesApplied || activeRules.Count > 0)
                        {
                            Logger.Info("Cleaning up Kill Switch rules because kill switch rules were applied earlier, even though split tunnel is enabled.");
                            ClearRules();
                        }
                        else 
                        {
                            Logger.Info("Skipped KillSwitch OnConnectionStateChanged handling since Split Tunneling is enabled.");
                        }
                    }
                    else 
                    {
                        if (args.GetState().IsAnyOf(VPNConnectionState.Connecting, VPNConnectionState.ConnectingAfterDisconnect))
                        {
                            Logger.Info("VPN is connecting - applying Kill Switch rules");
                            EnableRules();
                        }
                        // In this handler the block is active only between Connecting and
                        // Connected; once connected, both groups are removed.
                        if (args.GetState() == VPNConnectionState.Connected && IsEnabled)
                        {
                            ClearRules();
                        }
                        if (args.GetState() == VPNConnectionState.Connected && !IsEnabled)
                        {
                            Logger.Info("Skipping Kill Switch rules - since Kill Switch is disabled.");
                        }
                        if (args.GetState() == VPNConnectionState.Disconnected)
                        {
                            // Always-on keeps a block-all with allows for the SDP server, host and
                            // API host after disconnect. It needs the kill switch and
                            // AlwaysOnEnabled both on and eventRegistry.IsEnabled() false. For
                            // example, enabled, AlwaysOnEnabled true and registry enabled give
                            // keepAlwaysOn false, so both groups are removed.
                            var keepAlwaysOn = IsEnabled && ServiceSettings.Instance.AlwaysOnEnabled == true;
                            if (keepAlwaysOn && eventRegistry.IsEnabled())
                            {
                                keepAlwaysOn = false;
                            }
                            ClearRules(keepAlwaysOn);
                        }
                    }
                }

            });
            if (connection is OpenVpnClient client)
            {
                client.OnNetworkChanged += delegate
                {
                    // On a network change the list is swapped for an empty one and exactly the
                    // rules it held are removed, without taking SyncRoot or changing rulesApplied.
                    var removedRules = Interlocked.Exchange(ref activeRules, new List<ILabeled>());
                    if (removedRules.Count > 0)
                    {
                        Logger.Info("Removing current Kill Switch rules - to let OpenVPN adapter initialize connection.");
                        NetfilterRuleManager.RemoveRules(removedRules);
                    }
                };
            }
        }


        public void Disable()
        {
            ClearRules();
        }

        /// <summary>
        /// A single block rule with a null address and port 0, labelled with the given group;
        /// callers append it after their allow rules.
        /// </summary>
        private static IList<ILabeled> CreateBlockAllRules(string group)
        {
            return new List<ILabeled>
            {
                NetfilterRuleManager.CreateBlockIpRule(null, 0, group)
            };
        }

        /// <summary>
        /// Builds the always-on set under "KillSwitch_2": an allow rule for each non-null address,
        /// in sdp, host, api order, then the block-all rule. With sdp null and the other two set,
        /// the result is three rules: host allow, api allow, block-all.
        /// </summary>
        internal static IList<ILabeled> BuildAlwaysOnRules(IPAddress sdpAddress, IPAddress hostAddress, IPAddress apiAddress)
        {
            // Null addresses do not throw; they are logged and their allow rules left out, while
            // the block-all is still added.
            if (sdpAddress == null || hostAddress == null || apiAddress == null)
            {
                Logger.Warn(
                    $"AlwaysOn ruleset built with null addresses " +
                    $"(sdp:{sdpAddress != null} host:{hostAddress != null} api:{apiAddress != null}); " +
                    $"missing allow rules omitted");
            }
            List<ILabeled> alwaysOnRules = new List<ILabeled>();
            if (sdpAddress != null)
            {
                alwaysOnRules.Add(NetfilterRuleManager.CreateAllowRule(sdpAddress, 0, "KillSwitch_2"));
            }
            if (hostAddress != null)
            {
                alwaysOnRules.Add(NetfilterRuleManager.CreateAllowRule(hostAddress, 0, "KillSwitch_2"));
            }
            if (apiAddress != null)
            {
                alwaysOnRules.Add(NetfilterRuleManager.CreateAllowRule(apiAddress, 0, "KillSwitch_2"));
            }
            alwaysOnRules.AddRange(CreateBlockAllRules("KillSwitch_2"));
            return alwaysOnRules;
        }

        /// <summary>
        /// Returns the first IPv4 result from the custom DNS client, skipping entries of other
        /// address families.
        /// </summary>
        private IPAddress ResolveIpv4Address(string host)
        {
            IPAddress ipv4Address = null;
            try
            {
                foreach (IPAddress address in CustomDnsClient.Resolve(host, null, 10000, false, true))
                {
                    if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        ipv4Address = address;
                        break;
                    }
                }
            }
            catch (Exception)
            {
                // An exception is rethrown only when no IPv4 address had been picked yet;
                // otherwise the picked address is returned.
                if (ipv4Address == null)
                {
                    throw;
                }
            }
            // A lookup that succeeds with no IPv4 results also ends in an exception, so callers
            // never get null.
            if (ipv4Address == null)
            {
                throw new Exception("Unable to resolve to ipv4 address!");
            }
            return ipv4Address;
        }

        /// <summary>
        /// Replaces activeRules and strips rules from the firewall by group label, not by list
        /// contents. With keepAlwaysOnRules, the always-on set is built and appended first, then
        /// only "KillSwitch_1" is removed; otherwise both groups go.
        /// </summary>
        private void ClearRules(bool keepAlwaysOnRules = false)
        {
            var rules = new List<ILabeled>();
            // Built outside the lock, since building only reads the address fields and logs.
            if (keepAlwaysOnRules)
            {
                rules.AddRange(BuildAlwaysOnRules(sdpServerAddress, hostAddress, apiAddress));
            }
            lock (SyncRoot)
            {
                // The old list only decides whether removal happens. If it was empty, the method
                // returns before removing any group, though the always-on rules were already
                // applied above.
                List<ILabeled> previousRules = Interlocked.Exchange(ref activeRules, rules);
                if (keepAlwaysOnRules)
                {
                    NetfilterRuleManager.ApplyRules(rules, prepend: false);
                }
                if (previousRules.Count == 0)
                {
                    return;
                }
                Logger.Info($"Removing Kill Switch rules. keepAlwaysOnRules:{keepAlwaysOnRules}");
                // Events check the isEnabled field directly, bypassing the Windows-version check
                // in IsEnabled, and only while rulesApplied is true, so a clear with no preceding
                // enable reports nothing.
                if (isEnabled && rulesApplied)
                {
                    eventReporter.ReportEvent
                    (
                        ReportingEventV2.BuildNetworkKillSwitchDisableStartEvent(DateTime.UtcNow)
                    );
                }
                try
                {
                    NetfilterRuleManager.RemoveRulesByGroups(keepAlwaysOnRules ? new string[1] { "KillSwitch_1" } : new string[2] { "KillSwitch_1", "KillSwitch_2" });
                    if (isEnabled && rulesApplied)
                    {
                        // Reset only after removal succeeds; on failure it stays set, the failure
                        // event is reported and the exception rethrown.
                        rulesApplied = false;
                        eventReporter.ReportEvent
                        (
                            ReportingEventV2.BuildNetworkKillSwitchDisableEndEvent(DateTime.UtcNow)
                        );
                    }
                }
                catch (Exception exception)
                {
                    Logger.Error(exception, "Failed to disable Kill Switch rules");
                    if (isEnabled && rulesApplied)
                    {
                        eventReporter.ReportEvent
                        (
                            ReportingEventV2.BuildNetworkKillSwitchDisableFailedEvent(DateTime.UtcNow, ErrorExtractor.Get(KillSwitchError.RemoveRules))
                        );
                    }
                    throw;
                }
            }
        }
    }
}
