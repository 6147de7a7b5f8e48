using System;
using System.Net;

namespace DnsReplaceRules
{
    /// <summary>
    /// Rule to redirect DNS requests to a different IP address.
    /// </summary>
    public class DnsReplaceRule : FilterRuleBase
    {
        /// <summary>
        /// Optional group label; ToString shows "no group" when it is null.
        /// </summary>
        private string m_groupName;

        /// <summary>
        /// DNS name to substitute. This should match the DNS requests.
        /// </summary>
        private DnsName m_dnsName;

        /// <summary>
        /// IP address that DNS requests should go to.
        /// </summary>
        private IPAddress m_addressToUse;

        public string GetGroup()
        {
            return m_groupName;
        }

        public void SetGroup(string groupName)
        {
            m_groupName = groupName;
        }

        public DnsName GetDnsName()
        {
            return m_dnsName;
        }

        public void SetDnsName(DnsName dnsName)
        {
            m_dnsName = dnsName;
        }

        public IPAddress GetIpAddress()
        {
            return m_addressToUse;
        }

        public void SetIpAddress(IPAddress addressToUse)
        {
            m_addressToUse = addressToUse;
        }

        /// <summary>
        /// Two rules are equal when DNS name and group match; the target address is not compared.
        /// </summary>
        private bool Equals(DnsReplaceRule other)
        {
            // Throws if this rule has no DNS name.
            return GetDnsName().Equals(other.GetDnsName()) && string.Equals(GetGroup(), other.GetGroup());
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) { return false; }
            if (ReferenceEquals(this, obj)) { return true; }
            // The exact runtime type must match, so a subclass instance never equals a base
            // instance.
            if (obj.GetType() != GetType()) { return false; }
            return Equals((DnsReplaceRule)obj);
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return $"({GetGroup() ?? "no group"}) DNS Replace rule, dns name: {GetDnsName()}, ip address to use: {GetIpAddress()}";
        }
    }
}
