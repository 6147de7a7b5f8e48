/*
 * Reads a tun-mtu value from OpenVPN config text and sets it as the IPv4 MTU of the given adapter.
 * ApplyFromConfig passes a default interface table to ApplyMtu, which accepts any IInterfaceRows
 * source. ApplyMtu parses the value, checks for an IPv4 index, reads the interface row, compares,
 * then writes it back. Each failure logs a warning and returns without changing anything.
 */
using System;
using System.Text.RegularExpressions;
using NativeRouting;
using Networking.InterfaceMetrics;
using NetworkInterfaces;
using NLog;
using DorlaTor.Core;

namespace Vpn.MtuFix
{
    public static class OpenVpnMtuFixer
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Digits only, so a signed value never matches; "tun-mtu 1400" captures 1400, and only the
        /// first occurrence is used.
        /// </summary>
        private static readonly Regex tunMtuRegex = new Regex(@"tun-mtu (?<MtuValue>\d+)", RegexOptions.Compiled);
        private static readonly IInterfaceRows defaultInterfaceRows = new IpInterfaceTable();

        public static void ApplyFromConfig(DorlaTor.Core.INetworkAdapter adapter, string openVpnConfig)
        {
            ApplyMtu(adapter, openVpnConfig, defaultInterfaceRows);
        }

        internal static void ApplyMtu(DorlaTor.Core.INetworkAdapter adapter, string openVpnConfig, IInterfaceRows netClient)
        {
            Match match = tunMtuRegex.Match(openVpnConfig);
            // A config with no tun-mtu directive leaves the adapter unchanged and logs nothing.
            if (match == Match.Empty)
            {
                return;
            }

            // Fails when the digits exceed uint range, such as 99999999999.
            if (!uint.TryParse(match.Groups["MtuValue"].Value, out var desiredMtu))
            {
                logger.Warn("OpenVpnMtuFix: failed to parse tun-mtu value from OpenVPN config");
                return;
            }

            int ipIndex = adapter.Ipv4Index;
            if (ipIndex < 0)
            {
                logger.Warn("OpenVpnMtuFix: TAP adapter {Name} has no IPv4 binding (Ipv4Index={Index})", adapter.Name, ipIndex);
                return;
            }

            // Family and InterfaceIndex are the keys that select the row, and GetInterfaceRow
            // fills in the remaining fields.
            var row = new IpHelperNative.MIB_IPINTERFACE_ROW
            {
                Family = (uint)System.Net.Sockets.AddressFamily.InterNetwork,
                InterfaceIndex = (uint)ipIndex
            };

            uint err = netClient.GetInterfaceRow(ref row);
            if (err != 0)
            {
                logger.Warn("OpenVpnMtuFix: GetIpInterfaceEntry failed for {Name} with error {Err}", adapter.Name, err);
                return;
            }

            // An MTU that already matches skips the write, so repeated calls do nothing.
            if (row.NlMtu == desiredMtu)
            {
                return;
            }

            // NlMtu changes and SitePrefixLength is cleared, as an IPv4 set requires; every other
            // field is written back as read.
            row.NlMtu = desiredMtu;
            row.SitePrefixLength = 0;

            err = netClient.SetInterfaceRow(ref row);
            if (err != 0)
            {
                logger.Warn("OpenVpnMtuFix: SetIpInterfaceEntry failed for {Name} with error {Err}", adapter.Name, err);
                return;
            }

            logger.Info("OpenVpnMtuFix: applied MTU={Mtu} to TAP adapter {Name}", desiredMtu, adapter.Name);
        }
    }
}
