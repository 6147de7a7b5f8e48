/*
 * Keeps a list of firewall rules, passed to FirewallService, that follows a VPN connection's
 * lifecycle while the kill switch is enabled. SetHostAddress and SetSdpServerAddress record the
 * addresses that stay reachable, and BindConnection then hooks endpoint changes, state changes and
 * tunnel adapter initialization. When the connection is down, filters for the known addresses and
 * for port 53 (DNS) are added. When it is connected, the whole set is replaced by filters for the
 * tunnel interface followed by IPv4 and IPv6 block rules. When it is disconnecting, the rules are
 * removed, and "KillSwitch_2" rules are kept only when always-on is enabled. The shared _rules
 * list is swapped atomically with Interlocked.Exchange wherever it is replaced wholesale.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Disposables;
using System.Threading;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Vpn;
using NLog;
using Naming;

using static DorlaTor.Service.NetworkFiltering.NfRuleAction;
using static DorlaTor.Service.NetworkFiltering.NfAddressFamily;
using static DorlaTor.Service.ServiceSettings;

namespace VpnKillSwitch
{
    public class KillSwitchManager
    {
        private static readonly Logger _logger;

        /// <summary>
        /// Determined whether the kill switch is on or not. Not related to if the kill switch is actually applied or in the rules yet.
        /// VPN connection state doesn't matter here.
        /// </summary>
        public bool IsKillSwitchEnabled()
        {
            // Before Windows 7 this reports disabled whatever _enabled holds, so BindConnection
            // attaches nothing there.
            if (!WinVersions.IsWin7OrHigher)
            {
                return false;
            }

            return _enabled;
        }

        public void SetKillSwitchEnabled(bool value)
        {
            // The setter is ignored before Windows 7, so _enabled stays false on those systems.
            if (!WinVersions.IsWin7OrHigher)
            {
                return;
            }

            _enabled = value;
        }

        /// <summary>
        /// Determined whether the printer should work when kill switch is on or not.
        /// Not related to if the kill switch is applied or is it on or off.
        /// </summary>
        public bool IsLocalPrinterConnectionAllowed => true;

        private IPAddress _vpnServerIpAddress;
        private IPAddress _sdpServerIpAddress;
        private IPAddress _hostIpAddress;
        private IPAddress _dnsIpAddress;
        /// <summary>
        /// Rules believed to be active. ApplyKillSwitchRules, RemoveKillSwitchRules and the
        /// adapter-initializing handler replace it wholesale, while SetHostAddress and the
        /// connection handlers insert into it in place.
        /// </summary>
        private List<INamed> _rules;
        private bool _enabled;

        public KillSwitchManager()
        {
            _rules = new List<INamed>();
        }

        public void SetSdpServerAddress(string ipAddress)
        {
            _logger.Debug("Set sdp server address = " + ipAddress);
            // IPAddress.Parse throws on malformed text; the value is logged first, and the field
            // keeps its previous value.
            _sdpServerIpAddress = IPAddress.Parse(ipAddress);
        }

        public void SetHostAddress(string ipAddress)
        {
            _logger.Debug("Set host address = " + ipAddress);
            _hostIpAddress = IPAddress.Parse(ipAddress);
            try
            {
                // A failed lookup is only logged, and _dnsIpAddress keeps whatever it held before
                // (null on first use). The host filter is then pushed without a DNS filter.
                _dnsIpAddress = ResolveIpv4Address(new Uri(ConfigurationManager.AppSettings["WebApi.Host"]).DnsSafeHost);
            }
            catch (Exception e)
            {
                _logger.Warn(e, "Unable to resolve api address " + ConfigurationManager.AppSettings["WebApi.Host"]);
            }

            var hostIpFilter = FirewallService.FilterFor(_hostIpAddress, 0, "KillSwitch_1", null);
            var newFilters = new List<INamed> { hostIpFilter };
            // Inserting at index 0 leaves the host filter first and any DNS filter second,
            // both ahead of any existing rules.
            if (_dnsIpAddress != null)
            {
                var dnsIpFilter = FirewallService.FilterFor(_dnsIpAddress, 0, "KillSwitch_1", null);
                _rules.Insert(0, dnsIpFilter);
                newFilters.Add(dnsIpFilter);
            }
            _rules.Insert(0, hostIpFilter);

            // Only the filters created by this call are sent to the firewall; the earlier entries
            // in _rules are not re-sent.
            FirewallService.EditWfpRules(newFilters, true);
        }

        public IDisposable BindConnection(VpnConnection conn)
        {
            // Both skip paths return Disposable.Empty and attach no handlers, so callers can
            // dispose the result unconditionally.
            if (!IsKillSwitchEnabled())
            {
                _logger.Info("Skipped binding KillSwitch callbacks since the KillSwitch is disabled");
                return Disposable.Empty;
            }

            if (conn.IsSplitTunnelingEnabled())
            {
                _logger.Info("Skipped binding KillSwitch callbacks since Split Tunneling is enabled.");
                return Disposable.Empty;
            }

            // The returned disposable covers only the state subscription below; this handler and
            // the adapter handler are not detached by it.
            conn.VpnServerEndpointChanged += args =>
            {
                _vpnServerIpAddress = args.IpAddress();
                // With no address, no rule is added and the field stays null, so later rule lists
                // leave the VPN server out.
                if (_vpnServerIpAddress == null)
                {
                    _logger.Warn("Could not resolve vpn server ip address");
                    return;
                }

                var vpnServerIpRule = FirewallService.FilterFor(_vpnServerIpAddress, 0, "KillSwitch_1", null);

                // Each endpoint change adds another filter at the front; earlier ones are not
                // removed here.
                _rules.Insert(0, vpnServerIpRule);
                FirewallService.EditWfpRules(new List<INamed> { vpnServerIpRule }, true);
            };

            var connResult = conn.WhenStateChanges().Subscribe(newState =>
            {
                // While the tunnel is down or reconnecting, the known endpoints stay reachable
                // through filters. For example, with host and DNS set but no VPN or SDP address,
                // the list holds the host filter, the DNS filter and the port-53 filter.
                if (newState.IsAnyOf(VPNConnectionState.Disconnected, VPNConnectionState.Reconnecting))
                {
                    var killswitchOffRules = new List<INamed>();

                    if (_vpnServerIpAddress != null)
                    {
                        killswitchOffRules.Add(FirewallService.FilterFor(_vpnServerIpAddress, 0, "KillSwitch_1", null));
                    }
                    if (_sdpServerIpAddress != null)
                    {
                        killswitchOffRules.Add(FirewallService.FilterFor(_sdpServerIpAddress, 0, "KillSwitch_1", null));
                    }
                    if (_hostIpAddress != null)
                    {
                        killswitchOffRules.Add(FirewallService.FilterFor(_hostIpAddress, 0, "KillSwitch_1", null));
                    }
                    if (_dnsIpAddress != null)
                    {
                        killswitchOffRules.Add(FirewallService.FilterFor(_dnsIpAddress, 0, "KillSwitch_1", null));
                    }

                    killswitchOffRules.Add(FirewallService.FilterFor(null, 53, "KillSwitch_1", null));

                    // These go ahead of existing entries, while the default rule below is appended
                    // at the end and sent with the opposite flag.
                    _rules.InsertRange(0, killswitchOffRules);

                    FirewallService.EditWfpRules(killswitchOffRules, true);

                    var tmp = GetDefaultDnsIps("KillSwitch_1");

                    _rules.AddRange(tmp);

                    FirewallService.EditWfpRules(tmp, false);
                }

                // Connected with the switch on replaces every rule, including the ones added
                // above, through ApplyKillSwitchRules.
                if (newState == VPNConnectionState.Connected && IsKillSwitchEnabled())
                {
                    ApplyKillSwitchRules(conn);
                }

                if (newState == VPNConnectionState.Connected && !IsKillSwitchEnabled())
                {
                    _logger.Info("Skipping Kill Switch rules - since Kill Switch is disabled.");
                }

                if (newState == VPNConnectionState.Disconnecting)
                {
                    // Always-on only keeps rules when the kill switch itself is also enabled.
                    var keepKsOn = IsKillSwitchEnabled() && Instance.AlwaysOnEnabled == true;
                    RemoveKillSwitchRules(keepKsOn);
                }
            });

            if (conn is IVpnCallbacks callbacks)
            {
                callbacks.TunnelAdapterInitializing += () =>
                {
                    // Taking the list and leaving an empty one makes a later RemoveKillSwitchRules
                    // see no old rules and skip its cleanup.
                    var tmp = Interlocked.Exchange(ref _rules, new List<INamed>());

                    if (tmp.Count > 0)
                    {
                        _logger.Info(
                            "Removing current Kill Switch rules - to let OpenVPN adapter initialize connection.");
                        FirewallService.CleanupTapAdapterRules(tmp);
                    }
                };
            }

            return connResult;
        }

        public void ResetRules()
        {
            // Passing false removes both sublayers and leaves _rules empty.
            RemoveKillSwitchRules(false);
        }

        private void ApplyKillSwitchRules(VpnConnection vpnConnection)
        {
            // Built from scratch so the swap below replaces, rather than extends, the current
            // rules.
            var newList = new List<INamed>();

            if (_vpnServerIpAddress != null)
            {
                newList.Add(FirewallService.FilterFor(_vpnServerIpAddress, 0, "KillSwitch_1", null));
            }

            if (_sdpServerIpAddress != null)
            {
                newList.Add(FirewallService.FilterFor(_sdpServerIpAddress, 0, "KillSwitch_1", null));
            }

            if (_hostIpAddress != null)
            {
                newList.Add(FirewallService.FilterFor(_hostIpAddress, 0, "KillSwitch_1", null));
            }

            if (_dnsIpAddress != null)
            {
                newList.Add(FirewallService.FilterFor(_dnsIpAddress, 0, "KillSwitch_1", null));
            }

            var networkInterface = vpnConnection.FindNetworkInterface();

            // Without the tunnel interface no block rules can be built. If the connection still
            // reports Connected, the "KillSwitch_1" sublayer is cleaned up, but _rules is left
            // unchanged.
            if (networkInterface == null)
            {
                if (vpnConnection.ConnectionState == VPNConnectionState.Connected)
                {
                    _logger.Error("Failed to apply KillSwitch rules. Cleaning up the rules.");
                    FirewallService.CleanupTapAdapterRules("KillSwitch_1");
                    return;
                }

                _logger.Info($"Failed to apply KillSwitch rules - harmless since connection {vpnConnection.GetLocalIp()} is not connected already and the rules will be removed anyway.");
                return;
            }

            // Each local address of the tunnel interface gets an AnyAdapter rule, so traffic
            // through the tunnel itself is covered.
            foreach (var address in networkInterface.GetIPProperties().UnicastAddresses)
            {
                newList.Add(FirewallService.AnyAdapter(address.Address, 0, "KillSwitch_1"));
            }

            foreach (var dhcpServerIpAddr in networkInterface.GetIPProperties().DhcpServerAddresses)
            {
                newList.Add(FirewallService.FilterFor(dhcpServerIpAddr, 0, "KillSwitch_1", null));
            }

            foreach (var dnsServerIpAddr in networkInterface.GetIPProperties().DnsAddresses)
            {
                newList.Add(FirewallService.FilterFor(dnsServerIpAddr, 0, "KillSwitch_1", null));
            }

            // The block rules are added last, after every filter for a specific address.
            newList.Add(new FirewallRuleBuilder { AddressFamily = InterNetwork, Action = Block, SubLayer = "KillSwitch_1" });
            newList.Add(new FirewallRuleBuilder { AddressFamily = InterNetworkV6, Action = Block, SubLayer = "KillSwitch_1" });

            // The lock serializes this swap with the one in RemoveKillSwitchRules, so
            // FirewallService receives a matching old/new pair.
            lock (this)
            {
                var oldList = Interlocked.Exchange(ref _rules, newList);

                _logger.Info("Applying Kill Switch rules.");

                FirewallService.EditWfpRules(oldList, newList);
            }
        }

        private static IList<INamed> GetDefaultDnsIps(string subLayer)
        {
            // One rule with no address and port 0, tagged with the given sublayer so that each
            // caller's cleanup can find it.
            return new List<INamed> { FirewallService.RemoteAnyPort(null, 0, subLayer) };
        }

        private IPAddress ResolveIpv4Address(string host)
        {
            IPAddress resultIpAddress = null;

            try
            {
                // The first IPv4 address in the order returned is used; IPv6 results are skipped.
                foreach (var ipAddr in Dns.GetHostAddresses(host))
                {
                    if (ipAddr.AddressFamily == AddressFamily.InterNetwork)
                    {
                        resultIpAddress = ipAddr;
                        break;
                    }
                }
            }
            catch (Exception)
            {
                // Exceptions from the lookup are rethrown, and finding no IPv4 address throws
                // below; SetHostAddress catches both.
                if (resultIpAddress == null)
                {
                    throw;
                }
            }

            if (resultIpAddress == null)
            {
                throw new Exception("Unable to resolve to ipv4 address!");
            }

            return resultIpAddress;
        }

        private void RemoveKillSwitchRules(bool keepAlwaysOnRules = false)
        {
            // With keepAlwaysOnRules, the SDP, host, DNS, port-53 and default rules are rebuilt
            // under "KillSwitch_2". The VPN server is not included.
            var keepAlwaysOnRulesList = new List<INamed>();

            if (keepAlwaysOnRules)
            {
                if (_sdpServerIpAddress != null)
                {
                    keepAlwaysOnRulesList.Add(FirewallService.FilterFor(_sdpServerIpAddress, 0, "KillSwitch_2", null));
                }
                if (_hostIpAddress != null)
                {
                    keepAlwaysOnRulesList.Add(FirewallService.FilterFor(_hostIpAddress, 0, "KillSwitch_2", null));
                }
                if (_dnsIpAddress != null)
                {
                    keepAlwaysOnRulesList.Add(FirewallService.FilterFor(_dnsIpAddress, 0, "KillSwitch_2", null));
                }

                keepAlwaysOnRulesList.Add(FirewallService.FilterFor(null, 53, "KillSwitch_2", null));
                keepAlwaysOnRulesList.AddRange(GetDefaultDnsIps("KillSwitch_2"));
            }

            lock (this)
            {
                var oldList = Interlocked.Exchange(ref _rules, keepAlwaysOnRulesList);

                if (keepAlwaysOnRules)
                {
                    // The always-on rules are sent before the empty check, so they are applied
                    // even when no earlier rules were active.
                    FirewallService.EditWfpRules(keepAlwaysOnRulesList, false);
                }

                if (oldList.Count == 0)
                {
                    return;
                }

                _logger.Info($"Removing Kill Switch rules. keepAlwaysOnRules:{keepAlwaysOnRules}");
                // Keeping always-on rules cleans up only "KillSwitch_1", which leaves the
                // "KillSwitch_2" rules just added; otherwise both sublayers are cleared.
                FirewallService.CleanupTapAdapterRules(keepAlwaysOnRules ? new[] { "KillSwitch_1" } : new[] { "KillSwitch_1", "KillSwitch_2" });
            }
        }

        static KillSwitchManager()
        {
            // The logger is created once per type and shared by every instance.
            _logger = LogManager.GetCurrentClassLogger();
        }
    }
}
