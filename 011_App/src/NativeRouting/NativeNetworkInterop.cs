namespace NativeRouting
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Native structures used to work with the routing tables.
    /// </summary>
    public static partial class NativeNetworkInterop
    {
        /// <summary>
        /// Matches the 28-byte native IPv6 socket address so it can overlay an IPv4 address at the
        /// same offset in SocketAddress.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 28)]
        internal struct SockAddrIn6
        {
            /// <summary>
            /// Address family comes first in both variants; read it before choosing V4 or V6.
            /// </summary>
            [FieldOffset(0)]
            [MarshalAs(UnmanagedType.U2)]
            public ushort Family2;
            [FieldOffset(2)]
            [MarshalAs(UnmanagedType.U2)]
            public ushort Port;
            [FieldOffset(4)]
            [MarshalAs(UnmanagedType.U4)]
            public uint FlowInfo;
            /// <summary>
            /// The 16 address bytes start at offset 8, after family, port and flow info, so ScopeId
            /// lands at 8 + 16 = 24.
            /// </summary>
            [FieldOffset(8)]
            public Ipv6AddressBytes Address;
            [FieldOffset(24)]
            [MarshalAs(UnmanagedType.U4)]
            public uint ScopeId;
        }

        /// <summary>
        /// No Size is given; the layout is 2 + 2 + 4 + 8 = 16 bytes, the native IPv4 socket address
        /// size.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        internal struct SockAddrIn
        {
            [FieldOffset(0)]
            [MarshalAs(UnmanagedType.U2)]
            public ushort Family3;
            [FieldOffset(2)]
            [MarshalAs(UnmanagedType.U2)]
            public ushort Port;
            /// <summary>
            /// Holds the four IPv4 octets as one 32-bit value in the order they appear in memory.
            /// </summary>
            [FieldOffset(4)]
            [MarshalAs(UnmanagedType.U4)]
            public uint Address;
            /// <summary>
            /// Padding to the native length; marshalling expects exactly 8 bytes here when the
            /// struct is passed out.
            /// </summary>
            [FieldOffset(8)]
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] Zero;
        }

        /// <summary>
        /// Wrapper so the 16-byte array can sit at a fixed offset inside the explicit-layout IPv6
        /// struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct Ipv6AddressBytes
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] Bytes;
        }

        /// <summary>
        /// Contains information in an IP route entry.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct IPFORWARDROW
        {
            /// <summary>
            /// The destination IPv4 address of the route.
            /// </summary>
            public uint dwForwardDest;
            /// <summary>
            /// The subnet mask for dwForwardDest, expressed as an IPv4 address mask.
            /// </summary>
            public uint dwForwardMask;
            /// <summary>
            /// The general routing policy of the route.
            /// </summary>
            public uint dwForwardPolicy;
            /// <summary>
            /// An IPv4 address that specifies the address of the next system in the route. For inactive routes, this member can be INADDR_NONE (0xFFFFFFFF).
            /// </summary>
            public uint dwForwardNextHop;
            /// <summary>
            /// The index of the local interface through which the next hop of this route should be reached. This index is not guaranteed to be valid across all functions that accept an interface index.
            /// </summary>
            public uint dwForwardIfIndex;
            /// <summary>
            /// User-specified type of route. This member can be one of the MIB_IPFORWARDROW_TYPE enumeration values.
            /// </summary>
            public uint dwForwardType;
            /// <summary>
            /// The routing mechanism by which a route was learned. This member can be one of the MIB_IPFORWARDROW_PROTO enumeration values.
            /// </summary>
            public uint dwForwardProto;
            /// <summary>
            /// The number of seconds since the route was added or modified in the network routing table.
            /// </summary>
            public uint dwForwardAge;
            /// <summary>
            /// The autonomous system number (ASN) of the next hop for the route. The ASN is defined by the Internet Engineering Task Force (IETF) in RFC 1930.
            /// </summary>
            public uint dwForwardNextHopAS;
            /// <summary>
            /// The primary routing metric for this route. The significance of each metric is defined by the associated routing protocol. Because the interpretation of this member is routing-protocol-specific, a value of –1 is used to indicate an unused route metric.
            /// </summary>
            public uint dwForwardMetric1;
            /// <summary>
            /// An alternative routing metric for this route. The significance of each metric is defined by the associated routing protocol. Because the interpretation of this member is routing-protocol-specific, a value of –1 is used to indicate an unused route metric.
            /// </summary>
            public uint dwForwardMetric2;
            /// <summary>
            /// An alternative routing metric for this route. The significance of each metric is defined by the associated routing protocol. Because the interpretation of this member is routing-protocol-specific, a value of –1 is used to indicate an unused route metric.
            /// </summary>
            public uint dwForwardMetric3;
            /// <summary>
            /// An alternative routing metric for this route. The significance of each metric is defined by the associated routing protocol. Because the interpretation of this member is routing-protocol-specific, a value of –1 is used to indicate an unused route metric.
            /// </summary>
            public uint dwForwardMetric4;
            /// <summary>
            /// An alternative routing metric for this route. The significance of each metric is defined by the associated routing protocol. Because the interpretation of this member is routing-protocol-specific, a value of –1 is used to indicate an unused route metric.
            /// </summary>
            public uint dwForwardMetric5;
        }

        /// <summary>
        /// The MIB_IPFORWARDTABLE structure contains a table of IPv4 routes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct IPForwardTable
        {
            /// <summary>
            /// The number of routes in the Table array.
            /// </summary>
            public uint Size;
            /// <summary>
            /// The array of routes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public IPFORWARDROW[] Table;
        }

        // Note that this may possibly be inaccurate - the headers are hard to find.
        [StructLayout(LayoutKind.Sequential)]
        internal struct IPFORWARD_ROW2
        {
            /// <summary>
            /// Field order and sizes must follow the native row exactly, since sequential layout
            /// adds padding between mixed-width fields.
            /// </summary>
            public UInt64 InterfaceLuid;
            public UInt32 InterfaceIndex;
            public IP_ADDRESS_PREFIX DestinationPrefix;
            /// <summary>
            /// NextHop is the 28-byte union, so each route row carries room for either address
            /// family.
            /// </summary>
            public SocketAddress NextHop;
            public byte SitePrefixLength;
            public UInt32 ValidLifetime;
            public UInt32 PreferredLifetime;
            public UInt32 Metric;
            public IpHelperNative.NlRouteProtocol Protocol;
            public byte Loopback;
            public byte AutoconfigureAddress;
            public byte Publish;
            public byte Immortal;
            public UInt32 Age;
            public IpHelperNative.NlRouteOrigin Origin;
        }

        /// <summary>
        /// Native table header followed by NumEntries rows; SizeConst = 1 only marshals the first
        /// row, so further rows must be read by offset from the native buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct IPFORWARD_TABLE2
        {
            public uint NumEntries;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public IPFORWARD_ROW2[] Table;
        }

        /// <summary>
        /// Pairs an IPv4 route with a metric offset so both travel together through managed code.
        /// </summary>
        internal class IpForwardRowEnvelope
        {
            public IPFORWARDROW IpForwardRow { get; set; }
            public uint MetricOffset { get; set; }
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct IP_ADDRESS_PREFIX
        {
            public SocketAddress Prefix;
            public uint PrefixLength;
        }

        /// <summary>
        /// Native interface row; Family, InterfaceLuid and InterfaceIndex select which interface
        /// and address family are read or set.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct MIB_IPINTERFACE_ROW
        {
            /// <summary>
            /// Set to the address family before asking for the row, together with the LUID or
            /// index.
            /// </summary>
            public uint Family;

            public ulong InterfaceLuid;
            public uint InterfaceIndex;

            //
            // The remaining fields are read-only.
            //

            readonly public uint MaxReassemblySize;
            readonly public ulong InterfaceIdentifier;
            readonly public uint MinRouterAdvertisementInterval;
            readonly public uint MaxRouterAdvertisementInterval;
            readonly public byte AdvertisingEnabled;
            readonly public byte ForwardingEnabled;
            readonly public byte WeakHostSend;
            readonly public byte WeakHostReceive;
            readonly public byte UseAutomaticMetric;
            readonly public byte UseNeighborUnreachabilityDetection;
            readonly public byte ManagedAddressConfigurationSupported;
            readonly public byte OtherStatefulConfigurationSupported;
            readonly public byte AdvertiseDefaultRoute;
            readonly public uint RouterDiscoveryBehavior;
            readonly public uint DadTransmits;
            readonly public uint BaseReachableTime;
            readonly public uint RetransmitTime;
            readonly public uint PathMtuDiscoveryTimeout;
            readonly public uint LinkLocalAddressBehavior;
            readonly public uint LinkLocalAddressTimeout;
            readonly public uint ZoneIndice0;
            readonly public uint ZoneIndice1;
            readonly public uint ZoneIndice2;
            readonly public uint ZoneIndice3;
            readonly public uint ZoneIndice4;
            readonly public uint ZoneIndice5;
            readonly public uint ZoneIndice6;
            readonly public uint ZoneIndice7;
            readonly public uint ZoneIndice8;
            readonly public uint ZoneIndice9;
            readonly public uint ZoneIndice10;
            readonly public uint ZoneIndice11;
            readonly public uint ZoneIndice12;
            readonly public uint ZoneIndice13;
            readonly public uint ZoneIndice14;
            readonly public uint ZoneIndice15;
            readonly public uint SitePrefixLength;
            readonly public uint Metric;
            /// <summary>
            /// IP-level MTU of the interface for this address family.
            /// </summary>
            readonly public uint NlMtu;
            readonly public byte Connected;
            readonly public byte SupportsWakeUpPatterns;
            readonly public byte SupportsNeighborDiscovery;
            readonly public byte SupportsRouterDiscovery;
            readonly public uint ReachableTime;
            readonly public byte TransmitOffload;
            readonly public byte ReceiveOffload;
            readonly public byte DisableDefaultRoutes;
        }

        /// <summary>
        /// Overlays V4 and V6 at offset 0 inside a fixed 28 bytes, the size of the larger variant,
        /// so either fits.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 28)]
        internal struct SocketAddress
        {
            [FieldOffset(0)]
            public SockAddrIn V4;
            [FieldOffset(0)]
            public SockAddrIn6 V6;
        }
    }
}
