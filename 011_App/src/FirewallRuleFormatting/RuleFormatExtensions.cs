/*
 * Turns a rule into one readable line. Enum names and addresses are rendered with fallbacks such
 * as "Any", "None" or "???" for null, zero or unknown values.
 */
using System;

namespace FirewallRuleFormatting
{
  public static class RuleFormatExtensions
  {
    public static string ToFormattedString(this FirewallModel.FirewallRule rule)
    {
      // The placeholders are out of argument order: the group name (index 9) prints first and the
      // address family (index 2) prints last.
      return
        string.Format(
          "({9}) {0} protocol:{1} locIp:{3}:{4} remIp:{5}:{6} remIpMask:{7} exe:{8} addrFam:{2}", rule.Action,
          rule.GetEnumNameOrDefault(rule.Protocol, "Any"), rule.GetEnumNameOrDefault(rule.AddressFamily, "Any"), FormatIpAddress(rule.LocalAddress),
          rule.LocalEndpoint, FormatIpAddress(rule.RemoteAddress), rule.RemoteEndpoint, FormatRemoteAddressMask(rule), rule.ExecutablePath ?? "None",
          rule.GroupName ?? "no group");
    }

    public static string GetEnumNameOrDefault<TEnum>(
        this m647Ne5NNB5oKVrp1TK.FirewallRuleBase rule, TEnum value, string defaultName = null)
      where TEnum : struct, Enum
    {
      // Only the zero value is swapped for defaultName, and only when one is supplied. Otherwise
      // Enum.GetName may return null for an undefined value.
      return default(TEnum).Equals(value) && defaultName != null
        ? defaultName
        : Enum.GetName(typeof(TEnum), value);
    }

    private static string FormatRemoteAddressMask(
        FirewallModel.FirewallRule rule)
    {
      if (rule.RemoteAddressMask == null)
        return "None";
      if (rule.AddressFamily == 0)
        return "???";

      // InterNetwork masks use 4 bytes and everything else uses 16. A shorter mask is padded with
      // trailing zeros, e.g. {255,255} becomes 255.255.0.0.
      int length = rule.AddressFamily == DorlaTor.Service.NetworkFiltering.NfAddressFamily.InterNetwork ? 4 : 16;

      byte[] localAddr = rule.RemoteAddressMask;
      // Array.Resize allocates a new array into localAddr, so the rule's own mask array is left
      // unchanged.
      if (rule.RemoteAddressMask.Length < length)
        Array.Resize(ref localAddr, length);

      return new System.Net.IPAddress(localAddr).ToString();
    }

    internal static string FormatIpAddress(
        byte[] address)
    {
      // Null and all-zero addresses both print as "Any"; otherwise the array length must suit
      // IPAddress.
      return address != null ?
                Array.TrueForAll(address, value => value == 0) ? "Any" : new System.Net.IPAddress(address).ToString()
                : "Any";
    }
  }
}
