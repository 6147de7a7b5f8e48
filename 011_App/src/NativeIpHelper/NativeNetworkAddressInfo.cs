using System.Runtime.InteropServices;
using NativeRouting;

namespace NativeIpHelper
{
    /// <summary>
    /// One neighbour (ARP) entry as the ip helper reads and resolves it (MIB_IPNET_ROW2, 88 bytes).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct NativeNetworkAddressInfo
    {
        public SockAddrInet Address;

        public uint InterfaceIndex;

        public ulong InterfaceLuid;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] PhysicalAddress;

        public uint PhysicalAddressLength;

        public uint State;

        public byte Flags;

        public uint ReachabilityTime;
    }
}
