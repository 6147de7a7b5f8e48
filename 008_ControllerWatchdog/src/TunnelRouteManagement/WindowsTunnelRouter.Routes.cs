using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using Zenrora.VpnHost;

namespace TunnelRouteManagement
{
    internal sealed partial class WindowsTunnelRouter
    {
        private const ushort AF_INET = 2;
        private const ushort AF_INET6 = 23;

        /// <summary>
        /// <c>MIB_IPFORWARD_ROW2.Protocol</c> for routes added by management (MIB_IPPROTO_NETMGMT).
        /// </summary>
        private const int MIB_IPPROTO_NETMGMT = 3;

        #region Route add

        /// <summary>
        /// Adds an on-link route for one allowed IP (masked to its prefix) through the tunnel
        /// interface.
        /// </summary>
        private static void AddRoute(ulong interfaceLuid, IPAddress address, byte prefixLength)
        {
            var network = MaskAddress(address, prefixLength);

            // Initialized first so the fields left alone keep their defaults (metric, lifetimes).
            InitializeIpForwardEntry(out MIB_IPFORWARD_ROW2 row);
            row.InterfaceLuid = interfaceLuid;
            row.DestinationPrefix.Prefix = ToSockAddr(network);
            row.DestinationPrefix.PrefixLength = prefixLength;
            // An unspecified next hop of the same family makes the route on-link.
            row.NextHop = ToSockAddr(network.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any);
            row.Protocol = MIB_IPPROTO_NETMGMT;

            uint result = CreateIpForwardEntry2(ref row);
            if (result != 0)
            {
                Logger.Error($"CreateIpForwardEntry2 failed for {network}/{prefixLength}: Win32 {result}");
                throw new Win32Exception(unchecked((int)result), $"Failed to add tunnel route {network}/{prefixLength}");
            }
            Logger.Debug($"Added tunnel route {network}/{prefixLength}.");
        }

        /// <summary>
        /// Formats a forward-table row as <c>destination/prefix via next-hop</c>.
        /// </summary>
        private static string DescribeRoute(nint rowPtr)
        {
            var row = System.Runtime.InteropServices.Marshal.PtrToStructure<MIB_IPFORWARD_ROW2>(rowPtr);
            return $"{FromSockAddr(row.DestinationPrefix.Prefix)}/{row.DestinationPrefix.PrefixLength} via {FromSockAddr(row.NextHop)}";
        }

        private static unsafe SOCKADDR_INET ToSockAddr(IPAddress address)
        {
            var sockAddr = new SOCKADDR_INET();
            byte[] bytes = address.GetAddressBytes();
            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                sockAddr.Ipv4.sin_family = AF_INET;
                // Network-order bytes read as one host-order value, as AssignTunnelAddress does.
                sockAddr.Ipv4.sin_addr = BitConverter.ToUInt32(bytes, 0);
            }
            else
            {
                sockAddr.Ipv6.sin6_family = AF_INET6;
                for (int i = 0; i < 16; i++)
                    sockAddr.Ipv6.sin6_addr.Byte[i] = bytes[i];
            }
            return sockAddr;
        }

        private static unsafe IPAddress FromSockAddr(SOCKADDR_INET sockAddr)
        {
            if (sockAddr.si_family == AF_INET6)
            {
                var bytes = new byte[16];
                for (int i = 0; i < 16; i++)
                    bytes[i] = sockAddr.Ipv6.sin6_addr.Byte[i];
                return new IPAddress(bytes);
            }
            return new IPAddress(BitConverter.GetBytes(sockAddr.Ipv4.sin_addr));
        }

        #endregion
    }
}
