/*
 * Keeps a set of firewall rules, each tagged "DnsLeakFix", in step with a VPN connection's state.
 * SetEnabled switches the flag and the smart name resolution policy. BindConnection is called per
 * connection: it reads the resolvers of the best local interface, hooks a handler that records the
 * VPN server address, and subscribes to state changes. On Connected, ApplyRules builds a fresh
 * rule list from those values and the tunnel adapter. On Disconnecting, Disconnected or Error,
 * RemoveRules takes the rules down, and both methods swap activeRules atomically.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using d2YUZArg7MeSuO5YdRb;
using Naming;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Vpn;
using SmartNameResolutionPolicy;
#nullable disable
namespace DnsLeakFix
{
    public class DnsLeakFixer
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Written by the handler hooked in BindConnection and read by ApplyRules; null until that
        /// handler has run.
        /// </summary>
        private IPAddress vpnServerAddress;
        /// <summary>
        /// Replaced whole with Interlocked.Exchange and never edited in place, so each old list is
        /// taken out by only one caller.
        /// </summary>
        private List<INamed> activeRules = new List<INamed>();
        private bool isEnabled;

        public bool IsEnabled() => this.isEnabled;

        public void SetEnabled(bool value)
        {
            // The returned policy tasks are not awaited, so isEnabled changes before the registry
            // work finishes.
            if (value)
                SmartNameResolutionPolicy2.EnableSmartNameResolutionAsync();
            else
                SmartNameResolutionPolicy2.DisableSmartNameResolutionAsync();
            this.isEnabled = value;
        }

        public IDisposable BindConnection(VpnConnection conn)
        {
            if (!this.IsEnabled())
            {
                DnsLeakFixer.logger.Info("Skipped binding DnsLeakFix callbacks since the DnsLeakFix is disabled");
                return System.Reactive.Disposables.Disposable.Empty;
            }
            // Nothing is bound when TdGR36wWCH() is true and g6TR1B4ICb() is false; the same pair,
            // both true, decides an extra IPv6 rule in ApplyRules.
            if (conn.TdGR36wWCH() && !conn.g6TR1B4ICb())
            {
                DnsLeakFixer.logger.Info("Skipped binding DnsLeakFix callbacks since Split Tunneling is enabled and Custom DNS is disabled.");
                return System.Reactive.Disposables.Disposable.Empty;
            }
            this.RemoveRules();
            NetworkInterface bestInterfaceForAddress = NetworkInterfaceHelper.GetBestInterfaceForAddress(IPAddress.Any, true);
            if (bestInterfaceForAddress == null)
                DnsLeakFixer.logger.Info("Failed to find default network adapter. Harmless - as a result, all DNS requests will be directed to the first DNS resolver on the VPN inreface");
            // Read once here and captured by the state handler, so every later Connected state
            // pairs against these resolvers, not ones read at connect time.
            IEnumerable<IPAddress> origDefaultGatewayDnsServers = DnsClientManager.DnsClientManager.GetDnsServersForInterface(bestInterfaceForAddress);
            // Combines a new handler with the delegate from n1ARsG5DWh() and stores it via
            // XERRNIM3B0, so earlier handlers keep running; each BindConnection call adds one
            // more.
            conn.XERRNIM3B0((Action<VpnServerAddressArgs>) Delegate.Combine((Delegate) conn.n1ARsG5DWh(), (Delegate) new Action<VpnServerAddressArgs>(args => this.vpnServerAddress = args.KQMXgAm1Lq())));
            return conn.IJY34M1fr3().Subscribe<VPNConnectionState>((Action<VPNConnectionState>) (newState =>
            {
                if (newState.IsAnyOf<VPNConnectionState>(VPNConnectionState.Disconnecting, VPNConnectionState.Disconnected, VPNConnectionState.Error))
                    this.RemoveRules();
                if (newState == VPNConnectionState.Connected && this.IsEnabled())
                    this.ApplyRules(conn, origDefaultGatewayDnsServers);
                // Returns unless the state is Connected and the fixer is disabled; only that case
                // reaches the skip log.
                if (newState != VPNConnectionState.Connected || this.IsEnabled())
                    return;
                DnsLeakFixer.logger.Info("Skipping DNS leak fix rules - since DNS leak fix is disabled.");
            }));
        }

        public void ClearRules() => this.RemoveRules();

        private void ApplyRules(
            VpnConnection conn,
            IEnumerable<IPAddress> defaultDnsServers)
        {
            // Built fresh on each call; it becomes activeRules only when the tunnel adapter is
            // found.
            List<INamed> rules = new List<INamed>();
            // When TdGR36wWCH() is false, adds an IPv6 port-53 rule for any protocol and two IPv6
            // TCP rules over 0–444 and 446–65535, so port 445 is in neither range.
            if (!conn.TdGR36wWCH())
            {
                DnsLeakFixer.logger.Info("Connection.SplitTunnelingEnabled: " + conn.TdGR36wWCH().ToString());
                rules.Add(d2YUZArg7MeSuO5YdRb.FirewallService.bgZr2X34pM(DorlaTor.Service.NetworkFiltering.NfAddressFamily.InterNetworkV6, DorlaTor.Service.NetworkFiltering.NfProtocol.Unspecified, 53, nameof(DnsLeakFix)));
                rules.Add(d2YUZArg7MeSuO5YdRb.FirewallService.xIBrs97JOI(DorlaTor.Service.NetworkFiltering.NfAddressFamily.InterNetworkV6, DorlaTor.Service.NetworkFiltering.NfProtocol.Tcp, new PortRange(ushort.MinValue, (ushort) 444), nameof(DnsLeakFix)));
                rules.Add(d2YUZArg7MeSuO5YdRb.FirewallService.xIBrs97JOI(DorlaTor.Service.NetworkFiltering.NfAddressFamily.InterNetworkV6, DorlaTor.Service.NetworkFiltering.NfProtocol.Tcp, new PortRange((ushort) 446, ushort.MaxValue), nameof(DnsLeakFix)));
            }
            rules.Add(d2YUZArg7MeSuO5YdRb.FirewallService.y0orysdEDe(this.vpnServerAddress, 0, nameof(DnsLeakFix), (IPAddress) null));
            NetworkInterface vpnTunnelAdapter = conn.Dnn3DyJT47();
            // Without the adapter the new list is dropped: when not connected only a log line is
            // written, when connected Nnyr1gS7oW is called with the DnsLeakFix tag.
            if (vpnTunnelAdapter == null)
            {
                if (conn.ConnectionState != VPNConnectionState.Connected)
                    DnsLeakFixer.logger.Info("Failed to apply Vpn Interface DNS rules - harmless since connection " + conn.X7IRRgyNc9() + " is not connected already and the rules will be removed anyway.");
                else
                {
                    DnsLeakFixer.logger.Error("Failed to apply Vpn Interface DNS rules. Cleaning up the rules.");
                    d2YUZArg7MeSuO5YdRb.FirewallService.Nnyr1gS7oW(nameof(DnsLeakFix));
                }
            }
            else
            {
                // One rule per unicast address on the tunnel adapter.
                foreach (UnicastIPAddressInformation unicastAddress in vpnTunnelAdapter.GetIPProperties().UnicastAddresses)
                    rules.Add(d2YUZArg7MeSuO5YdRb.FirewallService.ccor6ld9Me(unicastAddress.Address, 0, nameof(DnsLeakFix)));
                IPAddressCollection dnsAddresses = vpnTunnelAdapter.GetIPProperties().DnsAddresses;
                if (dnsAddresses.Count > 0)
                {
                    foreach (IPAddress defaultDnsResolver in defaultDnsServers)
                    {
                        IPAddress ip1 = dnsAddresses.FirstOrDefault<IPAddress>((Func<IPAddress, bool>) (ip => ip.AddressFamily == defaultDnsResolver.AddressFamily));
                        if (ip1 == null)
                            DnsLeakFixer.logger.Info(string.Format("No suitable resolver to redirect DNS traffic from: {0}", (object) defaultDnsResolver));
                        else
                            rules.Add(d2YUZArg7MeSuO5YdRb.FirewallService.NDTrixpZxO(defaultDnsResolver, (ushort) 53, ip1, (ushort) 53, nameof(DnsLeakFix)));
                    }
                    // Adds a rule from IPAddress.Any to the first IPv4 VPN resolver; with none,
                    // the rule is left out and an error is logged.
                    IPAddress ip2 = dnsAddresses.FirstOrDefault<IPAddress>((Func<IPAddress, bool>) (ip => ip.AddressFamily == AddressFamily.InterNetwork));
                    if (ip2 != null)
                        rules.Add(d2YUZArg7MeSuO5YdRb.FirewallService.NDTrixpZxO(IPAddress.Any, (ushort) 53, ip2, (ushort) 53, nameof(DnsLeakFix)));
                    else
                        DnsLeakFixer.logger.Error("No IPv4 DNS resolvers on the VPN interface " + vpnTunnelAdapter.Name + " | " + vpnTunnelAdapter.Description + ". DnsLeakFix won't work.");
                    // Same IPv6 port-53 rule as the earlier branch, reached only when the adapter
                    // reports at least one resolver.
                    if (conn.TdGR36wWCH() && conn.g6TR1B4ICb())
                        rules.Add(d2YUZArg7MeSuO5YdRb.FirewallService.bgZr2X34pM(DorlaTor.Service.NetworkFiltering.NfAddressFamily.InterNetworkV6, DorlaTor.Service.NetworkFiltering.NfProtocol.Unspecified, 53, nameof(DnsLeakFix)));
                }
                else
                    DnsLeakFixer.logger.Error("No DNS resolvers on the VPN interface " + vpnTunnelAdapter.Name + " | " + vpnTunnelAdapter.Description + ".");
                DnsLeakFixer.logger.Info("Applying DNS leak fix rules");
                // Swaps the new list into activeRules and hands the previous list and the new one
                // to dQVrRnTGn1 in a single call.
                d2YUZArg7MeSuO5YdRb.FirewallService.dQVrRnTGn1(Interlocked.Exchange<List<INamed>>(ref this.activeRules, rules), rules);
            }
        }

        private void RemoveRules()
        {
            // The empty list goes in first, so a second call finds nothing and returns without
            // touching the firewall.
            List<INamed> oldRules = Interlocked.Exchange<List<INamed>>(ref this.activeRules, new List<INamed>());
            if (oldRules.Count == 0)
                return;
            DnsLeakFixer.logger.Info("Removing DNS leak fix rules");
            d2YUZArg7MeSuO5YdRb.FirewallService.YoAr30o57b(oldRules);
        }
    }
}
