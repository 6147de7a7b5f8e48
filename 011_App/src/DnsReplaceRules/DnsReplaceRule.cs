using System;
using System.Net;
using DnsNames;
using MetadataLabels;

namespace DnsReplaceRules;

/// <summary>
/// Two rules are equal when their domain name and group match; the replacement address is ignored,
/// so a rule with a different address is still treated as the same rule.
/// </summary>
public class DnsReplaceRule : ILabeled
{
    private string TargetAppGroup;
    private DnsName DnsName; //domain name to filter
    private IPAddress IPAddressToUse; //ip address that should be return to dns-name query

    public string GetGroupName()
    {
        return TargetAppGroup;
    }

    public void SetGroupName(string value)
    {
        TargetAppGroup = value;
    }

    public DnsName GetDomainName()
    {
        return DnsName;
    }

    public void SetDomainName(DnsName value)
    {
        DnsName = value;
    }

    public IPAddress GetIpAddress()
    {
        return IPAddressToUse;
    }

    public void SetIpAddress(IPAddress value)
    {
        IPAddressToUse = value;
    }

    private bool RuleEquals(DnsReplaceRule rule)
    {
        // Throws if this rule's domain name is null.
        return GetDomainName().Equals(rule.GetDomainName()) && string.Equals(GetGroupName(), rule.GetGroupName());
    }

    /// <summary>
    /// GetHashCode uses the same domain name and group as Equals, so equal rules share a hash bucket.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (obj == null) return false;
        if (ReferenceEquals(this, obj)) return true;
        if (obj.GetType() != GetType()) return false;
        return RuleEquals((DnsReplaceRule)obj);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(GetDomainName(), GetGroupName());
    }

    public override string ToString()
    {
        return $"({GetGroupName() ?? "no group"}) DNS Replace rule, dns name: {GetDomainName()}, ip address to use: {GetIpAddress()}";
    }
}
