/*
 * Converts firewall rules into outbound NF_RULE_EX entries for the nfapinet driver.
 * BuildFirewallRules walks the rules in order and calls AddProtocolRules first for TCP ports, then
 * for UDP ports. AddProtocolRules picks one filtering flag per protocol through GetFilteringFlag
 * and makes one CreateRule entry for each port range and destination pair. Both calls share a
 * per-rule counter passed by ref, and that total is logged. CreateRule fills the port through
 * HostToNetworkPort or a range, and fills the address through PrefixToMask.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using NLog;
using nfapinet;
using ChinaProbeResults;
using Networking;
using FirewallPorts;
using FirewallRules;
using FirewallDestinations;
using FirewallRule = FirewallRules.FirewallRule;
using PortRange = FirewallPorts.PortRange;
using ProtocolType = System.Net.Sockets.ProtocolType;
using ApplyResult = global::FirewallRules.FirewallRuleAction;

namespace HostFirewall
{
    internal static class RuleTranslator
    {
        #region Private members

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        #endregion

        #region Public methods

        public static IEnumerable<NF_RULE_EX> BuildFirewallRules(IReadOnlyList<FirewallRule> rules)
        {
            List<NF_RULE_EX> result = new List<NF_RULE_EX>();
            // A null or empty list yields an empty result and logs nothing.
            if (rules == null || rules.Count == 0)
                return result;

            // For each FirewallRule object received - create a rule per protocol, including:
            // protocol type, port(s) and endpoint(s)
            foreach (FirewallRule rule in rules)
            {
                // Passed by ref to both protocol calls, so the logged total covers TCP and UDP
                // entries together.
                int installed = 0; // Count installed rules count in this iteration
                AddProtocolRules(rule, ProtocolType.Tcp, rule.TcpPorts, result, ref installed);
                AddProtocolRules(rule, ProtocolType.Udp, rule.UdpPorts, result, ref installed);
                // Any action other than Drop is reported as Allow, matching how GetFilteringFlag
                // treats actions.
                string action = rule.Action == ApplyResult.Drop ? "Drop" : "Allow";
                logger.Info($"[HostFirewall] rule=\"{rule.Name}\" action={action} log={rule.Enabled} " +
                                 $"priority={rule.Priority} -> installed {installed} NF rules");
            }

            return result;
        }

        #endregion

        #region Private methods

        private static void AddProtocolRules(FirewallRule rule, ProtocolType protocol, IReadOnlyList<PortRange> ports,
            List<NF_RULE_EX> result, ref int installed)
        {
            // A protocol with no ports contributes nothing, even when destinations exist. An empty
            // destination list also contributes nothing, because the inner loop never runs.
            if (ports == null || ports.Count == 0)
                return;

            uint filteringFlag = GetFilteringFlag(rule.Action, rule.Enabled, protocol);
            foreach (PortRange port in ports)
            foreach (DestinationAddress destination in rule.Destinations)
                if (destination.IsAny)
                {
                    // An "any" destination becomes one IPv4-family entry with no remote address or
                    // mask set.
                    result.Add(CreateRule(protocol, port, filteringFlag, AddressFamily.InterNetwork));
                    installed++;
                }
                else
                {
                    // The family comes from the subnet address, so an IPv6 CIDR gets an IPv6
                    // family and a 16-byte mask.
                    result.Add(CreateRule(protocol, port, filteringFlag, destination.Cidr.Address().AddressFamily, destination.Cidr));
                    installed++;
                }
        }

        private static NF_RULE_EX CreateRule(ProtocolType protocol, PortRange port, uint flag, AddressFamily family,
            IpSubnet subnet = null)
        {
            // Every entry is outbound, and its protocol is the ProtocolType enum value (Tcp 6, Udp
            // 17).
            NF_RULE_EX rule = new NF_RULE_EX
            {
                protocol = (int)protocol,
                direction = (int)NF_DIRECTION.NF_D_OUT,
                ip_family = (ushort)family,
                filteringFlag = flag
            };

            // Only one port field is set. A single port is byte-swapped, so 443 (0x01BB) becomes
            // 0xBB01 on a little-endian host, while a range keeps its bounds as given.
            if (port.Start == port.End)
                rule.remotePort = HostToNetworkPort((short)port.Start);
            else
                rule.remotePortRange = new NF_PORT_RANGE { valueLow = port.Start, valueHigh = port.End };

            if (subnet != null)
            {
                // Bytes come in network order, 4 for IPv4 and 16 for IPv6, matching the mask
                // length chosen by PrefixToMask.
                rule.remoteIpAddress = subnet.Address().GetAddressBytes();
                rule.remoteIpAddressMask = PrefixToMask(subnet.PrefixLength(), family);
            }
            return rule;
        }

        /// <summary>
        /// Returns the filteringFlag value to be used when applying a firewall rule.
        /// </summary>
        private static uint GetFilteringFlag(ApplyResult action, bool log, ProtocolType protocol)
        {
            // When the log argument is true, the action is ignored: TCP gets connect-request
            // indication and other protocols get NF_FILTER.
            if (log)
                return protocol == ProtocolType.Tcp ? (uint)NF_FILTERING_FLAG.NF_INDICATE_CONNECT_REQUESTS : (uint)NF_FILTERING_FLAG.NF_FILTER;

            return action == ApplyResult.Drop ? (uint)NF_FILTERING_FLAG.NF_BLOCK : (uint)NF_FILTERING_FLAG.NF_ALLOW;
        }

        /// <summary>
        /// Convert CIDR (e.g. 24) to IP subnet (e.g. '255, 255, 255, 0').
        /// </summary>
        private static byte[] PrefixToMask(byte prefixLength, AddressFamily family)
        {
            int length = family == AddressFamily.InterNetwork ? 4 : 16;
            byte[] mask = new byte[length];

            // Prefix 20 gives 2 full bytes and 4 extra bits, so the mask is FF FF F0 00. Prefix 0
            // leaves every byte zero, and the length checks stop longer prefixes at the array end.
            int fullBytes = prefixLength / 8;
            int remainingBits = prefixLength % 8;
            for (int index = 0; index < fullBytes && index < length; index++)
                mask[index] = 0xFF;

            if (remainingBits > 0 && fullBytes < length)
                mask[fullBytes] = (byte)(0xFF << (8 - remainingBits));

            return mask;
        }

        /// <summary>
        /// Convert Int16 from host to network natural byte order.
        /// </summary>
        private static ushort HostToNetworkPort(short port)
        {
            return (ushort)System.Net.IPAddress.HostToNetworkOrder(port);
        }

        #endregion
    }
}
