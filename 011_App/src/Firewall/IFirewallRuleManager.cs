using System.Collections.Generic;
using System.Net;
using MetadataLabels;
using DorlaTor.Service.NetworkFiltering;
using ApplyResult = global::FirewallResults.ApplyResult;

namespace Firewall
{
    /// <summary>
    /// Adds, applies and removes netfilter rules by group name. The LAN blocker and the China
    /// probe firewall scope reach the firewall through it; NetworkFilterService implements it.
    /// </summary>
    public interface IFirewallRuleManager
    {
        void AddRules(IEnumerable<ILabeled> ruleIdsList, bool isIpv6 = false);

        void RemoveRule(string filterName);

        FilterRule AddAllowRule(IPAddress localAddr, IPAddress remoteAddr, string filterName = null);

        FilterRule AddIpRule(IPAddress remoteAddr, NfRuleLayerLevel layer, NfRuleDirection direction, string filterName = null);

        FilterRule AddProtocolRule(IPAddress remoteAddr, int port, string filterName, string exePath, NfProtocol protocol, NfRuleLayerLevel layer, NfRuleDirection direction);

        ApplyResult BuildRuleset(IEnumerable<ILabeled> filterIds, string subLayerName);

        bool RuleExists(string address);

        bool RulesExist(IEnumerable<ILabeled> filterIds);

        bool IsRuleEnabled(string filterName);
    }
}
