using System.Runtime.InteropServices;

namespace WireGuardInterop
{
    /// <summary>
    /// Native SOCKADDR_INET, 28 bytes: the IPv4 and IPv6 forms overlay at offset 0 and both start
    /// with the address family. Its size puts the peer counters after it at offset 104 of the
    /// 136-byte native peer.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 28)]
    internal struct PeerEndpoint
    {
        [FieldOffset(0)]
        public SockAddrIn Ipv4;

        [FieldOffset(0)]
        public SockAddrIn6 Ipv6;

        [FieldOffset(0)]
        public ushort Family;
    }

    /// <summary>
    /// Native sockaddr_in, 16 bytes. Blittable (fixed padding, no array), so it can overlay the
    /// IPv6 form in an explicit layout. 011's NativeRouting copies marshal the padding as an
    /// array and cannot be overlaid this way.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct SockAddrIn
    {
        public ushort Family;
        public ushort Port;
        public uint Address;
        public fixed byte Zero[8];
    }

    /// <summary>
    /// Native sockaddr_in6, 28 bytes, blittable.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct SockAddrIn6
    {
        public ushort Family;
        public ushort Port;
        public uint FlowInfo;
        public fixed byte Address[16];
        public uint ScopeId;
    }

    /// <summary>
    /// Native SCOPE_ID: one 32-bit value (zone index and level).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SockAddrInetScopeId
    {
        public uint Value;
    }
}
