/*
 * Declares managed mirrors of Windows IP Helper routing and interface structures so they can be
 * marshalled to and from native memory. IPFORWARDROW and IPForwardTable carry IPv4 routes as plain
 * uints. IPFORWARD_ROW2 and IPFORWARD_TABLE2 carry routes whose prefix and next hop are
 * SockAddrInet values, a 28-byte union that lays an IPv4 SockAddrIn and an IPv6 SockAddrIn6 over
 * the same bytes. Field order, widths and explicit offsets must match the native layouts, because
 * marshalling copies bytes by position, not by name.
 */
#region

using System.Runtime.InteropServices;

#endregion

namespace NativeRouting
{
    public static partial class IpHelperNative
    {
        /// <summary>
        /// Pairs an IPFORWARDROW with a separate MetricOffset. The row is a struct, so the getter
        /// returns a copy and its fields cannot be changed through the property; read the row,
        /// change it, then assign it back.
        /// </summary>
        internal class IpForwardRowEnvelope
        {
            public IPFORWARDROW IpForwardRow
            {
                get { return this.ipForwardRow; }
                set { this.ipForwardRow = value; }
            }

            public uint MetricOffset
            {
                get { return this.metricOffset; }
                set { this.metricOffset = value; }
            }

            private IPFORWARDROW ipForwardRow;

            private uint metricOffset;
        }

        /// <summary>
        /// Explicit offsets give a 16-byte IPv4 socket address: a two-byte family, a two-byte port,
        /// a four-byte address and eight bytes of padding.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        internal struct SockAddrIn
        {
            [FieldOffset(0)]
            [MarshalAs(UnmanagedType.U2)] public ushort Family2;

            [FieldOffset(2)]
            [MarshalAs(UnmanagedType.U2)] public ushort Port;

            [FieldOffset(4)]
            [MarshalAs(UnmanagedType.U4)] public uint Ipv4Address;

            [FieldOffset(8)]
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] Padding;
        }

        /// <summary>
        /// Fourteen consecutive four-byte fields with no padding, so each row is 56 bytes and field
        /// order is the whole marshalling contract.
        /// </summary>
        public struct IPFORWARDROW
        {
            public uint dwForwardDest;

            public uint dwForwardMask;

            public uint dwForwardPolicy;

            public uint dwForwardNextHop;

            public uint dwForwardIfIndex;

            public uint dwForwardType;

            public uint dwForwardProto;

            public uint dwForwardAge;

            public uint dwForwardNextHopAS;

            public uint dwForwardMetric1;

            public uint dwForwardMetric2;

            public uint dwForwardMetric3;

            public uint dwForwardMetric4;

            public uint dwForwardMetric5;
        }

        /// <summary>
        /// Default sequential layout with natural alignment, so InterfaceLuid sits on an eight-byte
        /// boundary and padding may follow the byte fields before the next uint.
        /// </summary>
        internal struct IPFORWARD_ROW2
        {
            public ulong InterfaceLuid;

            public uint InterfaceIndex;

            public IP_ADDRESS_PREFIX DestinationPrefix;

            public SockAddrInet NextHop;

            public byte SitePrefixLength;

            public uint ValidLifetime;

            public uint PreferredLifetime;

            public uint Metric;

            public NlRouteProtocol Protocol;

            /// <summary>
            /// These flags are declared as byte so each marshals as one byte; a bool would marshal
            /// as four bytes by default and shift every later field.
            /// </summary>
            public byte Loopback;

            public byte AutoconfigureAddress;

            public byte Publish;

            public byte Immortal;

            public uint Age;

            public NlRouteOrigin Origin;
        }

        /// <summary>
        /// SizeConst = 1 means only the first row is copied inline when this struct is marshalled,
        /// so a table with more entries has to be walked in native memory one row size at a time.
        /// </summary>
        internal struct IPFORWARD_TABLE2
        {
            public uint NumEntries;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public IPFORWARD_ROW2[] Table;
        }

        /// <summary>
        /// Same pattern for IPv4: Size holds the row count. With 56-byte rows after the four-byte
        /// count, entry n starts 4 + 56 × n bytes past the table start.
        /// </summary>
        public struct IPForwardTable
        {
            public uint Size;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public IPFORWARDROW[] Table;
        }

        internal struct IP_ADDRESS_PREFIX
        {
            public SockAddrInet Prefix;

            public uint PrefixLength;
        }

        /// <summary>
        /// Size = 28 matches the last field, ScopeId at offset 24 plus four bytes; the address
        /// fills offsets 8 to 23.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 28)]
        internal struct SockAddrIn6
        {
            [FieldOffset(0)]
            [MarshalAs(UnmanagedType.U2)] public ushort Family3;

            [FieldOffset(2)]
            [MarshalAs(UnmanagedType.U2)] public ushort Port;

            [FieldOffset(4)]
            [MarshalAs(UnmanagedType.U4)] public uint FlowInfo;

            [FieldOffset(8)] public Ipv6AddressBytes Address;

            [FieldOffset(24)]
            [MarshalAs(UnmanagedType.U4)] public uint ScopeId;
        }

        /// <summary>
        /// Only Family, InterfaceLuid, InterfaceIndex, SitePrefixLength and NlMtu are writable. The rest are filled
        /// by marshalling from native memory. Every field, including the sixteen zone entries, must
        /// stay in native order for the size to match.
        /// </summary>
        public struct MIB_IPINTERFACE_ROW
        {
            /// <summary>
            /// Family is a four-byte uint, so under sequential layout the ulong InterfaceLuid that
            /// follows is aligned to offset 8.
            /// </summary>
            public uint Family;

            public ulong InterfaceLuid;

            public uint InterfaceIndex;

            public readonly uint MaxReassemblySize;

            public readonly ulong InterfaceIdentifier;

            public readonly uint MinRouterAdvertisementInterval;

            public readonly uint MaxRouterAdvertisementInterval;

            public readonly byte AdvertisingEnabled;

            public readonly byte ForwardingEnabled;

            public readonly byte WeakHostSend;

            public readonly byte WeakHostReceive;

            public readonly byte UseAutomaticMetric;

            public readonly byte UseNeighborUnreachabilityDetection;

            public readonly byte ManagedAddressConfigurationSupported;

            public readonly byte OtherStatefulConfigurationSupported;

            public readonly byte AdvertiseDefaultRoute;

            public readonly uint RouterDiscoveryBehavior;

            public readonly uint DadTransmits;

            public readonly uint BaseReachableTime;

            public readonly uint RetransmitTime;

            public readonly uint PathMtuDiscoveryTimeout;

            public readonly uint LinkLocalAddressBehavior;

            public readonly uint LinkLocalAddressTimeout;

            public readonly uint ZoneIndice0;

            public readonly uint ZoneIndice1;

            public readonly uint ZoneIndice2;

            public readonly uint ZoneIndice3;

            public readonly uint ZoneIndice4;

            public readonly uint ZoneIndice5;

            public readonly uint ZoneIndice6;

            public readonly uint ZoneIndice7;

            public readonly uint ZoneIndice8;

            public readonly uint ZoneIndice9;

            public readonly uint ZoneIndice10;

            public readonly uint ZoneIndice11;

            public readonly uint ZoneIndice12;

            public readonly uint ZoneIndice13;

            public readonly uint ZoneIndice14;

            public readonly uint ZoneIndice15;

            public uint SitePrefixLength;

            public readonly uint Metric;

            public uint NlMtu;

            public readonly byte Connected;

            public readonly byte SupportsWakeUpPatterns;

            public readonly byte SupportsNeighborDiscovery;

            public readonly byte SupportsRouterDiscovery;

            public readonly uint ReachableTime;

            public readonly byte TransmitOffload;

            public readonly byte ReceiveOffload;

            public readonly byte DisableDefaultRoutes;
        }

        /// <summary>
        /// SizeConst fixes the inline array at 16 bytes, the length of an IPv6 address.
        /// </summary>
        internal struct Ipv6AddressBytes
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] Bytes;
        }

        /// <summary>
        /// Both members start at offset 0, so the same bytes can be read either way; the leading
        /// family field, Family2 or Family3, tells which view applies.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 28)]
        internal struct SockAddrInet
        {
            [FieldOffset(0)] public SockAddrIn Ipv4;

            [FieldOffset(0)] public SockAddrIn6 Ipv6;
        }
    }
}
