using System.Runtime.InteropServices;

namespace RQ1x9LII4Ap51L01nSOC
{
    /// <summary>
    /// The native SOCKADDR_INET union (28 bytes) as the IPv6 forward rows carry it; only the IPv6
    /// view is read.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 28)]
    internal struct u5jaa1IIPVMbdEgY9iMx
    {
        [FieldOffset(0)]
        public SockAddrIn6 Ipv6;

        [StructLayout(LayoutKind.Sequential)]
        internal struct SockAddrIn6
        {
            public ushort sin6_family;

            public ushort sin6_port;

            public uint sin6_flowinfo;

            public In6Addr sin6_addr;

            public uint sin6_scope_id;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct In6Addr
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] Byte;
        }
    }
}
