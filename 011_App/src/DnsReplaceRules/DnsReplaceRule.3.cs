/*
 * Models a DNS replacement rule: a domain name in an optional group, paired with the IP address to
 * use for it. Values go through getter and setter methods. Equality compares the name and group
 * only, ignoring the IP address, and requires the exact same runtime type.
 */
using System;
using System.Net;
using ARSoft.Tools.Net;

namespace DnsReplaceRules
{
    public class DnsReplaceRule : RuleBase
    {
        private string groupName;
        
        private DomainName dnsName;

        private IPAddress ipAddress;

        public string GroupName() {
            return groupName;
        }

        public void SetGroupName(string value) {
            groupName = value;
        }

        public DomainName DnsName() {
            return dnsName;
        }

        public void SetDnsName(DomainName value) {
            dnsName = value;
        }

        public IPAddress IpAddress() {
            return ipAddress;
        }

        public void SetIpAddress(IPAddress value) {
            ipAddress = value;
        }

        /// <summary>
        /// Requires a non-null DnsName on this rule. Groups compare ordinally, and two null groups
        /// count as equal.
        /// </summary>
        private bool EqualsRule(DnsReplaceRule other) {
            return DnsName().Equals(other.DnsName()) && String.Equals(GroupName(), other.GroupName());
        }

        public override bool Equals(object obj) {
            if (obj == null)
            {
                return false;
            }
            
            if (this == obj)
            {
                return true;
            }
            
            // A subclass instance never equals a base rule, even with the same name and group.
            if (obj.GetType() != this.GetType())
            {
                return false;
            }
            
            return EqualsRule((DnsReplaceRule) obj);
        }

        public override string ToString()
        {
            // A null group prints as "(no group)", followed by the name and address.
            return $"({GroupName() ?? "no group"}) DNS Replace rule, dns name: {DnsName()}, ip address to use: {IpAddress()}";
        }
    }
}
