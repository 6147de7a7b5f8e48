/*
 * Describes a DNS rewrite rule that maps a domain name, within an optional group, to the IP
 * address to answer with.
 */
using System;
using System.Net;
using ARSoft.Tools.Net;

namespace DnsRewrite
{
    public class DnsReplaceRule : ConnectivityProbe
    {
        private string _group;

        public string GetGroup() { return _group; }
        public void SetGroup(string value) { _group = value; }

        private DomainName _dnsName;

        public DomainName GetDnsName() { return _dnsName; }
        public void SetDnsName(DomainName value) { _dnsName = value; }

        private IPAddress _ipAddress;

        public IPAddress GetIpAddress() { return _ipAddress; }
        public void SetIpAddress(IPAddress value) { _ipAddress = value; }

        /// <summary>
        /// Rules match on DNS name and group only, so two rules that differ just in IP address are
        /// equal; a null group matches only another null group.
        /// </summary>
        private bool IsSameRule(DnsReplaceRule other)
        {
            return GetDnsName().Equals(other.GetDnsName()) && string.Equals(GetGroup(), other.GetGroup());
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact same runtime type, so a subclass instance never equals a base
            // rule.
            if (obj.GetType() != GetType()) return false;
            return IsSameRule((DnsReplaceRule)obj);
        }

        public override string ToString()
        {
            return $"({GetGroup() ?? "no group"}) DNS Replace rule, dns name: {GetDnsName()}, ip address to use: {GetIpAddress()}";
        }
    }
}
