// Stand-in for the NetFilter SDK's nfapinet binding (see nfapinet.csproj): its helpers that turn the
// driver's sockaddr buffers into .NET endpoints.
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace nfapinet
{
    /// <summary>Turns the driver's sockaddr buffers into endpoints.</summary>
    public static class NFUtil
    {
        private const int SockaddrSize = 28;

        public static SocketAddress convertToSocketAddress(byte[] buf)
        {
            if (buf == null || buf.Length < 2)
                return null;
            var family = (AddressFamily)BitConverter.ToUInt16(buf, 0);
            var address = new SocketAddress(family, family == AddressFamily.InterNetworkV6 ? SockaddrSize : 16);
            for (var i = 2; i < address.Size && i < buf.Length; i++)
                address[i] = buf[i];
            return address;
        }

        public static IPEndPoint convertToIpEndpoint(SocketAddress address)
        {
            if (address == null)
                return null;
            var template = address.Family == AddressFamily.InterNetworkV6
                ? new IPEndPoint(IPAddress.IPv6Any, 0)
                : new IPEndPoint(IPAddress.Any, 0);
            return (IPEndPoint)template.Create(address);
        }

        public static IPEndPoint convertToIpEndpoint(byte[] buf) => convertToIpEndpoint(convertToSocketAddress(buf));

        public static IPEndPoint convertToIpEndpoint(IntPtr sockaddr) => convertToIpEndpoint(convertToAddressBytes(sockaddr));

        /// <summary>Copies the driver's sockaddr buffer at <paramref name="sockaddr"/>.</summary>
        public static byte[] convertToAddressBytes(IntPtr sockaddr)
        {
            if (sockaddr == IntPtr.Zero)
                return null;
            var buf = new byte[SockaddrSize];
            Marshal.Copy(sockaddr, buf, 0, buf.Length);
            return buf;
        }

        /// <summary>The sockaddr buffer of <paramref name="endpoint"/>, as the driver takes it.</summary>
        public static byte[] convertToAddressBytes(IPEndPoint endpoint)
        {
            var address = endpoint.Serialize();
            var buf = new byte[SockaddrSize];
            // The family is written as AddressFamily numbers it, which convertToSocketAddress reads.
            BitConverter.GetBytes((ushort)endpoint.AddressFamily).CopyTo(buf, 0);
            for (var i = 2; i < address.Size && i < buf.Length; i++)
                buf[i] = address[i];
            return buf;
        }
    }
}
