/*
 * Builds one-line text descriptions of network filter rules. ToDescription fills a format string
 * with the rule's fields, passing enum names, address bytes and the remote mask to the helpers.
 * Unset values are shown as placeholder words such as Any, None or no group.
 */
using System;
using System.Net;
using DorlaTor.Service.NetworkFiltering;

namespace NetworkFilterFormatting
{
    public static class NetworkFilterExtensions
    {
        public static string ToDescription(this NetworkFilterRule rule)
        {
            // The placeholders are not in argument order: the group {9} is printed first and the
            // address family {2} last.
            return String.Format("({9}) {0} protocol:{1} locIp:{3}:{4} remIp:{5}:{6} remIpMask:{7} exe:{8} addrFam:{2}",
                rule.Action(),
                rule.FormatEnumName<NfProtocol>(rule.Protocol(), "Any"),
                rule.FormatEnumName<NfAddressFamily>(rule.AddressFamily(), "Any"),
                FormatAddressBytes(rule.LocalNetworkAddress()),
                rule.LocalTransportAddress().ToString(),
                FormatAddressBytes(rule.RemoteNetworkAddress()),
                rule.RemoteTransportAddress().ToString(),
                FormatRemoteIpMask(rule),
                rule.ApplicationPath() ?? "None",
                rule.GetGroup() ?? "no group");
        }

        public static string FormatEnumName<TE>(this FilterRuleBase rule, TE enumValue, string defaultName = null) where TE: struct, Enum
        {
            TE defaultValue = default(TE);
            // The zero value of the enum prints as defaultName when one is given; otherwise
            // Enum.GetName is used, which gives null for an unnamed value.
            if (defaultValue.Equals(enumValue) && defaultName != null)
                return defaultName;
            return Enum.GetName(typeof(TE), enumValue);
        }

        private static string FormatRemoteIpMask(NetworkFilterRule rule)
        {
            if (rule.RemoteIpMask() == null)
                return "None";
            if (rule.AddressFamily() == default(NfAddressFamily))
                return "???";
            int length = rule.AddressFamily() == NfAddressFamily.InterNetwork ? 4 : 16;
            byte[] mask = rule.RemoteIpMask();
            // A shorter mask is padded with trailing zero bytes, so the three IPv4 bytes 255, 255,
            // 255 print as 255.255.255.0.
            if (mask.Length < length)
                Array.Resize(ref mask, length);
            return (new IPAddress(mask)).ToString();
        }

        internal static string FormatAddressBytes(byte[] bytes)
        {
            if (bytes == null)
                return "Any";
            if (Array.TrueForAll(bytes, value => value == 0))
                return "Any";
            return (new IPAddress(bytes)).ToString();
        }
    }
}
