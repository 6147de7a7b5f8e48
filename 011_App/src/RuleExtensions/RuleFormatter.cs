/*
 * Renders a FilterRule as one log line. The format's placeholders pick values out of a ten-slot
 * array, the group coming first. Unset enums, all-zero or null addresses, missing masks and
 * missing names become readable words such as "Any" and "None".
 */
namespace RuleExtensions;

using System;
using System.Net;
using MetadataLabels;
using NetworkFilterRules;
using DorlaTor.Service.NetworkFiltering;

public static class RuleFormatter {
    public static string ToLogString(this FilterRule rule) {
        var format =
            "({9}) {0} protocol:{1} locIp:{3}:{4} remIp:{5}:{6} remIpMask:{7} exe:{8} addrFam:{2}";
        var args = new object[10];
        args[0] = rule.Action;
        args[1] = rule.GetEnumName<NfProtocol>(rule.Protocol, "Any");
        args[2] = rule.GetEnumName<NfAddressFamily>(rule.AddressFamily, "Any");
        args[3] = FormatAddress(rule.LocalAddressBytes);
        args[4] = rule.LocalEndpoint.ToString();
        // The remIp field shows LocalMaskBytes, the value the matchers compare with the remote
        // address.
        args[5] = FormatAddress(rule.LocalMaskBytes);
        args[6] = rule.RemoteEndpoint.ToString();
        args[7] = GetSubnetMaskAsFriendlyString(rule);
        args[8] = rule.Name ?? "None";
        args[9] = rule.GetGroupName() ?? "no group";
     
        return string.Format(format, args);
    }

    public static string GetEnumName<T>(this ILabeled rule, T value, string genericName = null) where T : struct, Enum {
        // The zero value of the enum is shown as genericName when one is given. Other values go
        // through Enum.GetName, which returns null for a value with no named member.
        T targetValue = default;
        if (targetValue.Equals(value) && genericName != null)
            return genericName;
        return Enum.GetName(typeof(T), value);
    }

    private static string GetSubnetMaskAsFriendlyString(FilterRule rule) {
        if (rule.RemoteMaskBytes == null) return "None";
        if (rule.AddressFamily == NfAddressFamily.Unspecified)
            return "???";
        // Every family other than InterNetwork is sized as a 16-byte address.
        int resultArrayLength = rule.AddressFamily == NfAddressFamily.InterNetwork ? 4 : 16;

        byte[] subnetMask = rule.RemoteMaskBytes;
        // A shorter mask is padded with trailing zeros, so {255,255} under InterNetwork prints as
        // 255.255.0.0.
        if (rule.RemoteMaskBytes.Length < resultArrayLength)
            Array.Resize(ref subnetMask, resultArrayLength);

        return new IPAddress(subnetMask).ToString();
    }

    internal static string FormatAddress(byte[] byteArray) {
        if (byteArray != null && !Array.TrueForAll(byteArray, value => value == 0)) {
            return new IPAddress(byteArray).ToString();
        }
        return "Any";
    }
}
