/*
 * Mirrors the native socket address layouts so that an IPv4 or IPv6 address can be marshaled
 * through one 28-byte union.
 */
using System.Runtime.InteropServices;

namespace Zenrora.VpnHost
{
    /// <summary>
    /// 28 bytes is the size of SOCKADDR_IN6 (2+2+4+16+4), the larger member, so both views fit at
    /// offset 0.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 28)]
    internal struct SOCKADDR_INET
    {
        [FieldOffset(0)]
        public SOCKADDR_IN Ipv4;

        [FieldOffset(0)]
        public SOCKADDR_IN6 Ipv6;

        /// <summary>
        /// Overlays the leading family field of both views, so reading it first tells which view
        /// holds valid data.
        /// </summary>
        [FieldOffset(0)]
        [MarshalAs(UnmanagedType.U2)]
        public ushort si_family;
    }

    internal unsafe struct SOCKADDR_IN
    {
        [MarshalAs(UnmanagedType.U2)]
        public ushort sin_family;
        [MarshalAs(UnmanagedType.U2)]
        public ushort sin_port;
        [MarshalAs(UnmanagedType.U4)]
        public uint sin_addr;

        public fixed byte sin_zero[8];
    }

    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct IN6_ADDR
    {
        public fixed byte Byte[16];
    }

    internal struct SOCKADDR_IN6
    {
        [MarshalAs(UnmanagedType.U2)]
        public ushort sin6_family;
        [MarshalAs(UnmanagedType.U2)]
        public ushort sin6_port;
        [MarshalAs(UnmanagedType.U4)]
        public uint sin6_flowinfo;
        public IN6_ADDR sin6_addr;
        [MarshalAs(UnmanagedType.U4)]
        public uint sin6_scope_id;
    }
}
