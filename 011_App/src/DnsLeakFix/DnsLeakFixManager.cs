/*
 * Keeps DNS leak protection filters in step with VPN connection events. StartMonitoring subscribes
 * to the client's notifications. Each notification checks the enable flag and the split-tunneling
 * settings, removes rules on a network change or a non-connected state, and adds rules when
 * connected. The installed filter list lives in one field that is swapped atomically. Adding
 * passes both the old and new lists to DnsBlocker, and removing takes whatever was installed.
 * Setting IsEnabled also pauses or resumes TrafficShield.
 */
using System;
using DorlaTor.Core.Vpn;
using System.Net;
using System.Threading;
using System.Collections.Generic;
using DorlaTor.Service;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Extensions;
using DorlaTor.Service.NetFilterHelpers;
using DorlaTor.Service.DNS;
using DorlaTor.Service.NetworkFiltering;
using System.Linq;
using NLog;
using ServiceContracts;
using VpnClient;

namespace DnsLeakFix
{
    public class DnsLeakFixManager : IDnsLeakFixManager
    {
        private static ILogger logger;
        private IPAddress dnsResolver;
        /// <summary>
        /// Filters currently installed. The list is replaced whole through Interlocked.Exchange and
        /// never edited in place.
        /// </summary>
        private List<NetFilter.Filter> dnsLeakFixFilters;
        private bool _isDNSLeakFixEnabled;
        /// <summary>
        /// Network id from the last handled notification. A change forces the old rules out before
        /// the new state is processed.
        /// </summary>
        private string selectedNetworkId;

        static DnsLeakFixManager()
        {
            logger = NLog.LogManager.GetCurrentClassLogger();
        }

        public DnsLeakFixManager()
        {
            dnsLeakFixFilters = new List<NetFilter.Filter>();
        }

        public bool IsEnabled
        {
            get => _isDNSLeakFixEnabled;
            // If the shield call throws, the flag keeps its old value.
            set
            {
                if (value)
                    TrafficShield.ResumeShield();
                else
                    TrafficShield.PauseShield();

                _isDNSLeakFixEnabled = value;
            }
        }

        public void StartMonitoring(IVpnClient service)
        {
            service.DnsServerChanged += args =>
            {
                dnsResolver = args.PrimaryResolver();
            };

            service.Notifications += (o, args) =>
            {
                service.IsConnected(IsEnabled);
                if (!IsEnabled)
                {
                    logger.Info("Skipped binding DnsLeakFix callbacks since the DnsLeakFix is disabled");
                    return;
                }

                if (service.Connection().SplitTunnelingEnabled && !service.Connection().CustomDnsEnabled)
                {
                    logger.Info("Skipped binding DnsLeakFix callbacks since Split Tunneling is enabled and Custom DNS is disabled.");
                    return;
                }

                // Rules from a previous network are dropped first, so they never linger after a
                // switch, even when the new state is Connected and rules are added again below.
                if (this.selectedNetworkId != service.Connection().NetworkId)
                {
                    this.selectedNetworkId = service.Connection().NetworkId;
                    RemoveDnsLeakFixRules();
                }

                if (args.ConnectionState().IsAnyOf(VPNConnectionState.Disconnected, VPNConnectionState.Connecting, VPNConnectionState.Disconnecting))
                {
                    RemoveDnsLeakFixRules();
                }

                if (args.ConnectionState() == VPNConnectionState.Connected && IsEnabled)
                {
                    AddDnsLeakFixRules(service);
                }

                if (args.ConnectionState() == VPNConnectionState.Connected && !IsEnabled)
                {
                    logger.Info("Skipping DNS leak fix rules - since DNS leak fix is disabled.");
                }
            };
        }

        public void RemoveRules()
        {
            RemoveDnsLeakFixRules();
        }

        private void AddDnsLeakFixRules(IVpnStatusSource service)
        {
            var filters = new List<NetFilter.Filter>();

            // Without split tunneling, IPv6 is blocked on local port 53 for any protocol and on
            // remote TCP ports 0–444 and 446–65535. This leaves remote TCP port 445 out of the
            // block.
            if (!service.Connection().SplitTunnelingEnabled)
            {
                logger.Info("Connection.SplitTunnelingEnabled: " + service.Connection().SplitTunnelingEnabled);
                // block IPv6 traffic
                filters.Add(DnsBlocker.LocalTrafficAddressFamilyBlocker(NfAddressFamily.InterNetworkV6, NfProtocol.Unspecified, 53, "DnsLeakFix"));
                filters.Add(DnsBlocker.RemoteTrafficAddressFamilyBlocker(NfAddressFamily.InterNetworkV6, NfProtocol.Tcp, new NetFilter.PortRange(0, 444), "DnsLeakFix"));
                filters.Add(DnsBlocker.RemoteTrafficAddressFamilyBlocker(NfAddressFamily.InterNetworkV6, NfProtocol.Tcp, new NetFilter.PortRange(446, ushort.MaxValue), "DnsLeakFix"));
            }

            if (!string.IsNullOrEmpty(service.DNSResolver()))
            {
                try
                {
                    // Parse throws on a malformed resolver string. The catch logs it, and filter
                    // building goes on without redirection.
                    var dns = System.Net.IPAddress.Parse(service.DNSResolver());

                    // enable DNS redirection
                    DnsBlocker.EnableDnsRedirection(new IPEndPoint(dns, 53));

                    logger.Info($"Enabled DNS redirection to {dns}:{(short)53}");

                    // Flush UDP packet hashes only after DNS has been redirected
                    DnsBlocker.ClearUdpPacketHashes();
                    logger.Info("Udp hashes list cleared");
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Failed to enable DNS redirection on " + service.DNSResolver());
                }

                // With split tunneling plus custom DNS, only the local IPv6 port 53 blocker is
                // added, and none of the remote ones.
                if(service.Connection().SplitTunnelingEnabled && service.Connection().CustomDnsEnabled)
                {
                    filters.Add(DnsBlocker.LocalTrafficAddressFamilyBlocker(NfAddressFamily.InterNetworkV6, NfProtocol.Unspecified, 53, "DnsLeakFix"));
                }
            }
            else
            {
                logger.Error("No DNS resolvers for the current connection");
            }

            logger.Info("Applying DNS leak fix rules");

            // Exchange runs first, storing the new list and returning the previous one, so
            // DnsBlocker receives (old, new). With split tunneling on and no resolver, the new
            // list is empty.
            DnsBlocker.ApplyDnsRulesForFlow(Interlocked.Exchange(ref dnsLeakFixFilters, filters), filters);
        }

        private void RemoveDnsLeakFixRules()
        {
            // Swapping in an empty list first means a second call finds nothing and returns early.
            // Rules are therefore removed, and redirection disabled, at most once per installed
            // set.
            var oldFilters = Interlocked.Exchange(ref dnsLeakFixFilters, new List<NetFilter.Filter>());

            if (!oldFilters.Any())
            {
                return;
            }

            logger.Info("Removing DNS leak fix rules");

            DnsBlocker.RemoveDnsRules(oldFilters);

            logger.Info("Disabling DNS redirection");

            // Redirection is disabled only after the rules are removed. A failure here is logged
            // as a warning and not rethrown.
            try
            {
                // disable DNS redirection
                DnsBlocker.DisableDnsRedirection();

                logger.Info("Disabled DNS redirection");
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Failed to disable DNS redirection");
            }
        }
    }
}
