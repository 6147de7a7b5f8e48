/*
 * Reads a tun-mtu value from a configuration text and applies it to a named network interface. It
 * lists IPv4 subinterfaces with netsh and parses each output row into an MTU and a name. Only the
 * row whose name matches and whose MTU differs gets a persistent netsh set command. The command's
 * output is logged when it runs successfully.
 */
using System.Text.RegularExpressions;
using DorlaTor.Core.Extensions;
using NLog;

namespace TunnelMtu
{
    public static class PlatformNetworkInterfaceMtuSetter
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private static readonly Regex TunMtuRegex = new(
            "tun-mtu (?<MtuValue>\\d+)",
            RegexOptions.Compiled);

        private static readonly Regex SubinterfaceRegex = new(
            "(?<mtu>\\d+)\\s+\\d+\\s+\\d+\\s+\\d+\\s+(?<name>.+)\\r",
            RegexOptions.Compiled);

        public static void ApplyTunnelMtu(string interfaceName, string configuration)
        {
            Match tuntap_match = TunMtuRegex.Match(configuration);
            // With no tun-mtu entry in the configuration, the method returns without running any
            // command.
            if (tuntap_match == Match.Empty)
            {
                return;
            }
            var mtu_size = tuntap_match.Groups["MtuValue"].Value;
            if (ProcessExtensions.TryExecute("netsh", new object[] { "interface", "ipv4", "show", "subinterfaces" }, out var result))
            {
                foreach (Match match in SubinterfaceRegex.Matches(result.Output))
                {
                    var mtu = match.Groups["mtu"].Value;
                    var name = match.Groups["name"].Value;
                    // MTUs are compared as strings, so a configured "1400" on an interface already
                    // showing "1400" skips the set command.
                    if (name != interfaceName || mtu == mtu_size)
                    {
                        continue;
                    }
                    // The interface name and the MTU are passed as SecureString arguments, and the
                    // MTU one is built with the literal "mtu=".
                    if (ProcessExtensions.TryExecute("netsh", new object[] { "interface", "ipv4", "set", "subinterface", new SecureString(name, default(SecureString.ObfuscationMode), true, ""), new SecureString(mtu_size, default(SecureString.ObfuscationMode), true, "mtu="), "store=persistent" }, out var nresult))
                    {
                        Logger.Info(nresult.Output);
                    }
                }
            }
        }
    }
}
