namespace NetworkFilterFacade {
    using System;
    using System.Collections.Generic;
    using System.Net;
    using Firewall;
    using MetadataLabels;
    using ChinaProbeResults;
    using Netfilter.Firewall;
    using NetworkFilterRules;
    using DorlaTor.Service.NetworkFiltering;
    using ApplyResult = global::FirewallResults.ApplyResult;

    /// <summary>
    /// <see cref="IFirewallRuleManager"/> implementation.
    /// </summary>
    public class NetworkFilterService : IFirewallRuleManager {
        /// <summary>
        /// Applies the specified rules.
        /// </summary>
        /// <param name="ruleIdsList">Rules to apply.</param>
        /// <param name="isIpv6">Whether the rules are for IPv6.</param>
        public void AddRules(IEnumerable<ILabeled> ruleIdsList, bool isIpv6 = false) {
            NetfilterRuleManager.ApplyRules(ruleIdsList, isIpv6);
        }

        /// <summary>
        /// Removes the rules of the specified group.
        /// </summary>
        /// <param name="filterName">Filter name.</param>
        public void RemoveRule(string filterName) {
            NetfilterRuleManager.RemoveRulesByGroup(filterName);
        }

        /// <summary>
        /// Filter traffic between a local and a remote IP address.
        /// </summary>
        /// <param name="localAddr">Local IP address.</param>
        /// <param name="remoteAddr">Remote IP address.</param>
        /// <param name="filterName">Filter name.</param>
        /// <returns>Rule reference that can be used for closure.</returns>
        public FilterRule AddAllowRule(IPAddress localAddr,IPAddress remoteAddr, string filterName= null) {
            // Despite the method name, this creates a block rule for the local and remote pair,
            // with no protocol given.
            return NetfilterRuleManager.CreateBlockPeerRule(localAddr,remoteAddr, NfProtocol.Unspecified, filterName);
        }
        
        /// <summary>
        /// Filter traffic to a remote IP address using an explicit layer and direction.
        /// </summary>
        /// <param name="remoteAddr">Remote IP address.</param>
        /// <param name="layer">Filtering layer level.</param>
        /// <param name="direction">Outbound or inbound direction.</param>
        /// <returns>Rule reference that can be used for closure.</returns>
        public FilterRule AddIpRule(IPAddress remoteAddr,NfRuleLayerLevel layer, NfRuleDirection direction, string filterName = null) {
            // Port 0 and no executable path give a rule bound only to the address, layer and
            // direction.
            return NetfilterRuleManager.CreateAllowRule(remoteAddr, 0, filterName, null, layer, direction);
        }
        
        /// <summary>
        /// Filter traffic to a remote IP address and port pair using an explicit layer and
        /// direction.
        /// </summary>
        /// <param name="remoteAddr">Remote IP address.</param>
        /// <param name="port">Remote port (1-65535).</param>
        /// <param name="layer">Filtering layer level.</param>
        /// <param name="direction">Outbound or inbound direction.</param>
        /// <returns>Rule reference that can be used for closure.</returns>
        public FilterRule AddProtocolRule(
            IPAddress remoteAddr,
            int port,
            string filterName,
            string exePath,
            NfProtocol protocol,
            NfRuleLayerLevel layer,
            NfRuleDirection direction) {
            // Checks run before the rule is created, so a bad argument leaves no rule behind.
            if (port < 1 || port > 65535) {
                throw new ArgumentOutOfRangeException(nameof(port), port, $"Port must be 1-65535.");
            }

            if (remoteAddr == null) {
                throw new ArgumentNullException(nameof(remoteAddr));
            }

            // An empty path is rejected the same way as null, with ArgumentNullException.
            if (String.IsNullOrEmpty(exePath)) {
                throw new ArgumentNullException(nameof(exePath));
            }
            // The allow rule is created with port 0; port and protocol are then set on the
            // returned reference.
            var reference = NetfilterRuleManager.CreateAllowRule(remoteAddr, 0, filterName, exePath, layer, direction);
            // The cast is exact because the check above limits the port to 1-65535.
            reference.RemotePort = (ushort)port;
            reference.Protocol = protocol;
            return reference;
        }

        /// <summary>
        /// Applies allow rules within the specified sublayer.
        /// </summary>
        /// <param name="filterIds">Rules to apply.</param>
        /// <param name="subLayerName">Sublayer name.</param>
        public ApplyResult BuildRuleset(IEnumerable<ILabeled> filterIds, string subLayerName) {
            return NetfilterRuleManager.ApplyAllowRules(filterIds, subLayerName);
        }

        /// <summary>
        /// Checks whether the rule exists.
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public bool RuleExists(string address) {
            // Returns the result of rolling back the address group, not a lookup; calling it may
            // change rules.
            return NetfilterRuleManager.RollbackRulesGroup(address);
        }

        public bool RulesExist(IEnumerable<ILabeled> filterIds) {
            // True here means the given rules conflict with block rules.
            return NetfilterRuleManager.ConflictsWithBlockRules(filterIds);
        }

        public bool IsRuleEnabled(string filterName) {
            // A filter counts as enabled when its group holds any rule.
            return NetfilterRuleManager.GroupHasRules(filterName);
        }
    }
}
