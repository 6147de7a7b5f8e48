/*
 * Implements IWireGuardConfigurator on Windows by turning each configuration value into iphlpapi
 * or DNS helper calls for the tunnel adapter. Address and MTU work goes to TunnelAddressNative,
 * whose nonzero Win32 codes become Win32Exception here. Routes are replaced by first deleting the
 * adapter's non-local forward entries and then adding each allowed IP. DNS servers are validated,
 * then set or cleared through NetworkInterfaceHelper. Route cleanup walks the raw forward table by
 * offsets computed once from MIB_IPFORWARD_ROW2 and refuses to run unless that row marshals to 104
 * bytes. Methods taking a LUID act on addresses, MTU and routes; those taking a Guid act on DNS.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using NLog;
using Zenrora.VpnHost;
using Zenrora.WireGuard.API;
using DorlaTor.Core;
using TunnelInterfaceNative;
using WireGuard.Control;

namespace TunnelRouteManagement
{
    /// <summary>
    /// Configures the WireGuard adapter's unicast address, MTU, routes and DNS through the
    /// Win32 IP Helper API.
    /// </summary>
    internal sealed partial class WindowsTunnelRouter : IWireGuardConfigurator
    {
        #region Logging
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        #endregion

        /// <summary>
        /// <c>MIB_IPFORWARD_ROW2.Protocol</c> for routes the stack itself creates for the
        /// interface's own addresses. Those are left in place during cleanup.
        /// </summary>
        private const int MIB_IPPROTO_LOCAL = 2;

        /// <summary>
        /// Passing AF_UNSPEC returns IPv4 and IPv6 routes together, so cleanup covers both
        /// families.
        /// </summary>
        private const int AF_UNSPEC = 0;
        private const uint ERROR_NOT_FOUND = 1168;
        private const int TABLE_HEADER_SIZE = 8;
        /// <summary>
        /// Row size the route table walk assumes; AssertRouteRowLayout compares the marshalled size
        /// against it.
        /// </summary>
        private const int ExpectedRouteRowSize = 104;

        /// <summary>
        /// Size and offsets are computed once, so the walk can read fields in place without copying
        /// each row.
        /// </summary>
        private static readonly int RouteRowSize = System.Runtime.InteropServices.Marshal.SizeOf<MIB_IPFORWARD_ROW2>();
        private static readonly int LUID_OFFSET =
            (int)System.Runtime.InteropServices.Marshal.OffsetOf<MIB_IPFORWARD_ROW2>("InterfaceLuid");
        private static readonly int PROTOCOL_OFFSET =
            (int)System.Runtime.InteropServices.Marshal.OffsetOf<MIB_IPFORWARD_ROW2>("Protocol");

        /// <summary>
        /// <c>IP_ADDRESS_PREFIX</c>: a destination address and its prefix length.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        internal struct IP_ADDRESS_PREFIX
        {
            public SOCKADDR_INET Prefix;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] public byte PrefixLength;
        }

        /// <summary>
        /// <c>MIB_IPFORWARD_ROW2</c>, expected to marshal to 104 bytes.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        internal struct MIB_IPFORWARD_ROW2
        {
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U8)] public ulong InterfaceLuid;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] public uint InterfaceIndex;
            /// <summary>
            /// Embedded inline, so the marshalled size of IP_ADDRESS_PREFIX shifts NextHop and
            /// every later field.
            /// </summary>
            public IP_ADDRESS_PREFIX DestinationPrefix;
            public SOCKADDR_INET NextHop;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] public byte SitePrefixLength;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] public uint ValidLifetime;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] public uint PreferredLifetime;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] public uint Metric;
            /// <summary>
            /// Read straight from native rows through PROTOCOL_OFFSET to tell local routes apart
            /// during cleanup.
            /// </summary>
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I4)] public int Protocol;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] public byte Loopback;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] public byte AutoconfigureAddress;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] public byte Publish;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] public byte Immortal;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] public uint Age;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I4)] public int Origin;
        }

        [System.Runtime.InteropServices.DllImport("iphlpapi.dll", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint GetIpForwardTable2(ushort family, out nint table);

        [System.Runtime.InteropServices.DllImport("iphlpapi.dll", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern void InitializeIpForwardEntry(out MIB_IPFORWARD_ROW2 row);

        [System.Runtime.InteropServices.DllImport("iphlpapi.dll", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint CreateIpForwardEntry2(ref MIB_IPFORWARD_ROW2 row);

        [System.Runtime.InteropServices.DllImport("iphlpapi.dll", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint DeleteIpForwardEntry2(nint row);

        [System.Runtime.InteropServices.DllImport("iphlpapi.dll", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern void FreeMibTable(nint memory);

        #region CIDR helpers

        /// <summary>
        /// Parses <c>a.b.c.d/prefix</c> into an address and prefix length.
        /// </summary>
        internal static (IPAddress address, byte prefixLength) ParseCidr(string cidrAddress)
        {
            var parts = cidrAddress.Split('/');
            // More than one slash, such as "a/b/c", or an unparsable address part throws before
            // the family check.
            if (parts.Length > 2 || !IPAddress.TryParse(parts[0], out var address))
                throw new ArgumentException($"Could not parse tunnel address '{cidrAddress}'", nameof(cidrAddress));
            if (address.AddressFamily != AddressFamily.InterNetwork)
                throw new ArgumentException($"IPv6 tunnel addresses are not supported ('{cidrAddress}')", nameof(cidrAddress));

            // With no suffix the address is treated as a single host.
            byte prefixLength = 32;
            if (parts.Length == 2)
            {
                // byte.TryParse already rejects negatives and values over 255; the explicit check
                // narrows the range to 0–32.
                if (!byte.TryParse(parts[1], out prefixLength) || prefixLength > 32)
                    throw new ArgumentException($"Could not parse tunnel address '{cidrAddress}'", nameof(cidrAddress));
            }
            return (address, prefixLength);
        }

        /// <summary>
        /// Zeroes the host bits of <paramref name="address"/> for a /<paramref name="prefixLength"/>.
        /// </summary>
        internal static IPAddress MaskAddress(IPAddress address, byte prefixLength)
        {
            // Works on 4- or 16-byte addresses; bitsLeft is capped at the address's bit count.
            var bytes = address.GetAddressBytes();
            int bitsLeft = Math.Min(prefixLength, bytes.Length * 8);
            for (int i = 0; i < bytes.Length; i++)
            {
                int bitsInByte = Math.Clamp(bitsLeft - (i * 8), 0, 8);
                // When bitsInByte is 0 the mask 0xFF << 8 has no low bits set, so the byte is
                // cleared entirely.
                if (bitsInByte < 8)
                    bytes[i] = (byte)(bytes[i] & (0xFF << (8 - bitsInByte)));
            }
            return new IPAddress(bytes);
        }

        #endregion


        #region Route cleanup

        private static void AssertRouteRowLayout()
        {
            // Checked before the table is read, so a mismatch throws before any route is deleted.
            if (RouteRowSize != ExpectedRouteRowSize)
                throw new InvalidOperationException(
                    $"MIB_IPFORWARD_ROW2 marshals to {RouteRowSize} bytes, expected {ExpectedRouteRowSize}");
        }

        /// <summary>
        /// Deletes every forward entry bound to <paramref name="interfaceLuid"/> except the
        /// routes the stack created for the interface's own addresses
        /// (<c>MIB_IPPROTO_LOCAL</c>).
        /// </summary>
        private static void RemoveAllInterfaceRoutes(ulong interfaceLuid)
        {
            AssertRouteRowLayout();
            uint result = GetIpForwardTable2(AF_UNSPEC, out nint tablePtr);
            if (result != 0)
            {
                Logger.Error($"GetIpForwardTable2 failed: Win32 {result}");
                throw new Win32Exception(unchecked((int)result), "Failed to read the IP forward table");
            }

            try
            {
                // The forward table likewise begins with a 4-byte entry count, with rows starting
                // 8 bytes in.
                int numEntries = System.Runtime.InteropServices.Marshal.ReadInt32(tablePtr);
                int removed = 0;
                for (int i = 0; i < numEntries; i++)
                {
                    // For example, the third row (i = 2) starts at 8 + 2 * 104 = 216 bytes into
                    // the table.
                    nint rowPtr = tablePtr + TABLE_HEADER_SIZE + i * RouteRowSize;
                    long luid = System.Runtime.InteropServices.Marshal.ReadInt64(rowPtr, LUID_OFFSET);
                    int protocol = System.Runtime.InteropServices.Marshal.ReadInt32(rowPtr, PROTOCOL_OFFSET);
                    // Routes on other adapters and the stack's own local routes for this adapter
                    // are both skipped.
                    if (luid != (long)interfaceLuid || protocol == MIB_IPPROTO_LOCAL)
                        continue;

                    uint deleteResult = DeleteIpForwardEntry2(rowPtr);
                    // ERROR_NOT_FOUND means the route no longer exists; it is skipped without
                    // counting or logging.
                    if (deleteResult != ERROR_NOT_FOUND)
                    {
                        if (deleteResult != 0)
                        {
                            // Any other failure ends cleanup; routes already deleted stay deleted
                            // and the table is still freed.
                            throw new Win32Exception(
                                unchecked((int)deleteResult),
                                $"Failed to remove stale tunnel route {DescribeRoute(rowPtr)}");
                        }
                        removed++;
                        Logger.Debug($"Removed tunnel route {DescribeRoute(rowPtr)}.");
                    }
                }
                if (removed > 0)
                    Logger.Info($"Removed {removed} tunnel route(s).");
            }
            finally
            {
                // Runs on every path, including the exceptions thrown inside the loop.
                FreeMibTable(tablePtr);
            }
        }
        #endregion

        #region IWireGuardConfigurator

        /// <summary>
        /// Parsing comes first, so a bad CIDR throws before anything on the adapter is removed.
        /// </summary>
        public void SetName(ulong interfaceLuid, string cidrAddress)
        {
            // IPv4 only. The CIDR parser also rejects IPv6 and bad lengths.
            (var address, byte prefixLength) = ParseCidr(cidrAddress);

            // Clears existing IPv4 addresses so earlier ones do not stay alongside the new one; if
            // removal throws, no address is assigned.
            TunnelAddressNative.RemoveStaleAddresses(interfaceLuid);

            // A 5010 result has already been turned into 0 by the callee, so only real failures
            // reach the throw.
            uint createError = TunnelAddressNative.AssignTunnelAddress(interfaceLuid, address, prefixLength);
            if (createError != 0)
            {
                throw new Win32Exception(
                    unchecked((int)createError),
                    $"Failed to assign tunnel address {address}/{prefixLength}");
            }
        }

        public void SetMtu(ulong interfaceLuid, uint mtu)
        {
            // The callee reads the interface row, changes the MTU and writes it back; any nonzero
            // code becomes a Win32Exception.
            uint setError = TunnelAddressNative.SetInterfaceMtu(interfaceLuid, mtu);
            if (setError != 0)
            {
                throw new Win32Exception(unchecked((int)setError), $"Failed to configure the tunnel interface (MTU {mtu})");
            }
        }

        public void SetAllowedIps(ulong interfaceLuid, IReadOnlyList<WireGuardAllowedIp> routes)
        {
            // Existing routes go first, so the adapter ends up with only the listed allowed IPs; a
            // null list just clears them.
            RemoveAllInterfaceRoutes(interfaceLuid);
            foreach (var route in routes ?? Array.Empty<WireGuardAllowedIp>())
            {
                AddRoute(interfaceLuid, route.Address, route.Cidr);
            }
        }

        public void SetDescription(Guid interfaceId, string dnsServers)
        {
            var servers = (dnsServers ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // No servers means clearing DNS through Remove instead of setting an empty list.
            if (servers.Length == 0)
            {
                Remove(interfaceId);
                return;
            }

            // Validate before touching the adapter so a bad value can't leave it half configured.
            foreach (var server in servers)
            {
                if (!IPAddress.TryParse(server, out _))
                    throw new ArgumentException(
                        $"DNS server '{server}' is not a valid IP address", nameof(dnsServers));
            }

            // The helper reports failure as false, which becomes an InvalidOperationException.
            if (!DorlaTor.Core.NetworkInterfaceHelper.SetAdapterDnsServers(interfaceId, servers))
                throw new InvalidOperationException($"Failed to set tunnel interface DNS to {string.Join(",", servers)}");
            Logger.Info($"Set tunnel interface DNS to {string.Join(",", servers)}.");
        }

        public void Enable(ulong interfaceLuid)
        {
            // Only removes existing IPv4 addresses; nothing is assigned here.
            TunnelAddressNative.RemoveStaleAddresses(interfaceLuid);
        }

        public void Disable(ulong interfaceLuid)
        {
            // Only deletes this adapter's non-local routes; addresses and DNS are left as they
            // are.
            RemoveAllInterfaceRoutes(interfaceLuid);
        }

        /// <summary>
        /// Clears the tunnel interface's DNS servers, so name resolution no longer
        /// uses the now-removed tunnel configuration.
        /// </summary>
        public void Remove(Guid interfaceId)
        {
            // A false return from the helper becomes an InvalidOperationException, and the success
            // message is not logged.
            if (!DorlaTor.Core.NetworkInterfaceHelper.ClearAdapterDnsServers(interfaceId))
                throw new InvalidOperationException("Failed to clear the tunnel interface DNS");
            Logger.Info("Cleared tunnel interface DNS.");
        }

        #endregion
    }
}
