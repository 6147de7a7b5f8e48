/*
 * Reads the first tun-mtu value from configuration text, lists IPv4 subinterfaces through netsh,
 * and for each listed row whose name equals the given interface name and whose MTU text differs,
 * runs netsh again to set that MTU with store=persistent. A missing tun-mtu value or a failed
 * listing ends the call without changes.
 */
namespace TunnelMtu
{
    using System.Text.RegularExpressions;
    using NLog;
    using DorlaTor.Core.Extensions;

    /// <summary>
    /// Applies the tunnel MTU of a connection configuration to the matching network interface.
    /// </summary>
    public static class TunnelMtuAdjuster
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Only the first match is used; for example "tun-mtu 1400" yields "1400".
        /// </summary>
        private static readonly Regex TunMtuRegex = new Regex("tun-mtu (?<MtuValue>\\d+)", RegexOptions.Compiled);

        /// <summary>
        /// Matches a listing row as the MTU column, three numeric columns, then the name up to a
        /// carriage return, so a row lacking \r is not matched.
        /// </summary>
        private static readonly Regex SubInterfaceRegex = new Regex("(?<mtu>\\d+)\\s+\\d+\\s+\\d+\\s+\\d+\\s+(?<name>.+)\\r", RegexOptions.Compiled);

        public static void ApplyTunnelMtu(string interfaceName, string configuration)
        {
            Match mtuMatch = TunMtuRegex.Match(configuration);
            if (!mtuMatch.Success)
            {
                return;
            }

            string mtuValue = mtuMatch.Groups["MtuValue"].Value;

            object[] showArguments = new object[] { "interface", "ipv4", "show", "subinterfaces" };
            if (!ProcessExtensions.TryExecute("netsh", showArguments, out ProcessExecutionDetails showDetails, null, false, true, null, true, int.MaxValue, 1, false))
            {
                return;
            }

            foreach (Match subInterface in SubInterfaceRegex.Matches(showDetails.Output))
            {
                string currentMtu = subInterface.Groups["mtu"].Value;
                string name = subInterface.Groups["name"].Value;

                // Both values are compared as text, so a current "1400" against a wanted "1400"
                // skips the row without running netsh.
                if (name != interfaceName || currentMtu == mtuValue)
                {
                    continue;
                }

                object[] setArguments = new object[]
                {
                    "interface",
                    "ipv4",
                    "set",
                    "subinterface",
                    new SecureString(name, default(SecureString.ObfuscationMode), true, ""),
                    new SecureString(mtuValue, default(SecureString.ObfuscationMode), true, "mtu="),
                    "store=persistent"
                };

                // Output is logged only when the set command succeeds.
                if (ProcessExtensions.TryExecute("netsh", setArguments, out ProcessExecutionDetails setDetails, null, false, true, null, true, int.MaxValue, 1, false))
                {
                    logger.Info(setDetails.Output);
                }
            }
        }
    }
}
