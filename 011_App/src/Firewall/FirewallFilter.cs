/*
 * Passes firewall requests through to FirewallHelper. Rule sets are added, or removed by name.
 * Block filters are created either for all traffic except one server address pair, or for a single
 * address at a chosen layer and direction.
 */
using DorlaTor.Service.NetworkFiltering;
using System.Collections.Generic;
using System.Net;

namespace Firewall
{
    public class FirewallFilter : FilterBase
    {
        public void ApplyRules(IEnumerable<FilterRule> rules, bool allow4v6LocalMulticast = false)
        {
            FirewallHelper.NicAdd(rules, allow4v6LocalMulticast);
        }

        public void RemoveRule(string name)
        {
            FirewallHelper.NicRemove(name);
        }

        public FilterResult AddAddressRangeRule(IPAddress exceptServer, IPAddress serverTargetIp, string filterName = null)
        {
            // The protocol is fixed to NfProtocol.Unspecified, so callers cannot narrow this
            // exception filter to one protocol.
            return FirewallHelper.BlockTrafficExcept(exceptServer, serverTargetIp, NfProtocol.Unspecified, filterName);
        }

        public FilterResult AddAddressRule(IPAddress ipAddress, NfRuleLayerLevel filterRuleLayerSublayerLevel, NfRuleDirection ruleDirection, string filterName = null)
        {
            // Only the address, layer, direction and name come from the caller; port 0 and a null
            // NIC are always passed.
            return FirewallHelper.ActionBlockAddFilter(ipAddress: ipAddress,
                                         port: 0,
                                         filterName: filterName,
                                         nic: null,
                                         ruleLayerLevel: filterRuleLayerSublayerLevel,
                                         ruleDirection: ruleDirection);
        }
    }
}
