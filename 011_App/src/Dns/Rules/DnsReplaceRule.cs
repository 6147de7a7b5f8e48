/*
 * A DNS replace rule: a domain name paired with the IP address to use for it, optionally tagged
 * with a group name.
 */
using ARSoft.Tools.Net;

namespace Dns.Rules
{
    public class DnsReplaceRule : MJwZh4rJzWWAHsBje9Dx.DnsRuleBase
    {
        private string groupName;
        private DomainName dnsName;

        public string GroupName
        {
            get
            {
                return groupName;
            }
            set
            {
                groupName = value;
            }
        }

        public DomainName DnsName
        {
            get
            {
                return dnsName;
            }
            set
            {
                dnsName = value;
            }
        }

        private System.Net.IPAddress address;

        public System.Net.IPAddress Address
        {
            get
            {
                return address;
            }
            set
            {
                address = value;
            }
        }

        /// <summary>
        /// Address is not compared, so rules with the same name and group but different addresses
        /// are equal; DnsName must be set, or the call on it throws NullReferenceException.
        /// </summary>
        private bool EqualsRule(DnsReplaceRule other)
        {
            return DnsName.Equals(other.DnsName) && string.Equals(GroupName, other.GroupName);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (this == obj)
            {
                return true;
            }
            // The exact runtime type must match, so an instance of a derived type never equals a
            // DnsReplaceRule.
            if (obj.GetType() != GetType())
            {
                return false;
            }
            return EqualsRule((DnsReplaceRule)obj);
        }

        public override string ToString()
        {
            // A null group prints as no group.
            return $"({GroupName ?? "no group"}) DNS Replace rule, dns name: {DnsName}, ip address to use: {Address}";
        }
    }
}
