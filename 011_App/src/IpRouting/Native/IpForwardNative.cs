/*
 * Declares managed mirrors of Windows IP Helper routing and interface structures for P/Invoke
 * marshaling. IPFORWARDROW and IPForwardTable describe an IPv4 route row and a table of such rows.
 * IPFORWARD_ROW2 and IPFORWARD_TABLE2 are the newer row and table, built on IP_ADDRESS_PREFIX and
 * SOCKADDR_INET for addresses. MIB_IPINTERFACE_ROW holds per-interface settings. C# structs are
 * laid out sequentially by default, so each field's order and width must match the native layout.
 */
using System;
using System.Runtime.InteropServices;

namespace IpRouting.Native
{
    public static partial class IpForwardNative
    {
        /// <summary>
        /// Pairs a route row with a uint MetricOffset. Because IPFORWARDROW is a struct, the getter
        /// returns a copy, so any change made to that copy has to be assigned back through the
        /// setter to take effect.
        /// </summary>
        internal class IpForwardRowEnvelope
        {
            private IpForwardNative.IPFORWARDROW ipForwardRow;
            private uint metricOffset;

            public IpForwardNative.IPFORWARDROW IpForwardRow
            {
                get
                {
                    return this.ipForwardRow;
                }
                set
                {
                    this.ipForwardRow = value;
                }
            }

            public uint MetricOffset
            {
                get
                {
                    return this.metricOffset;
                }
                set
                {
                    this.metricOffset = value;
                }
            }
        }

        /// <summary>
        /// There are fourteen 32-bit fields in the native order: destination, mask, policy, next
        /// hop, interface index, type, protocol, age, next-hop AS and five metrics. Reordering or
        /// retyping any of them shifts every later field during marshaling.
        /// </summary>
        public struct IPFORWARDROW
        {
            public UInt32 dwForwardDest;
            public UInt32 dwForwardMask;
            public UInt32 dwForwardPolicy;
            public UInt32 dwForwardNextHop;
            public UInt32 dwForwardIfIndex;
            public UInt32 dwForwardType;
            public UInt32 dwForwardProto;
            public UInt32 dwForwardAge;
            public UInt32 dwForwardNextHopAS;
            public UInt32 dwForwardMetric1;
            public UInt32 dwForwardMetric2;
            public UInt32 dwForwardMetric3;
            public UInt32 dwForwardMetric4;
            public UInt32 dwForwardMetric5;
        }

        /// <summary>
        /// Field order and widths follow the native row2 layout. The single-byte fields hold the
        /// native one-byte boolean flags, so changing them to bool would alter the size and
        /// misalign every field after them.
        /// </summary>
        internal struct IPFORWARD_ROW2
        {
            public UInt64 InterfaceLuid;
            public UInt32 InterfaceIndex;
            public IP_ADDRESS_PREFIX DestinationPrefix;
            public IpRouting.Native.SOCKADDR_INET NextHop;
            public Byte SitePrefixLength;
            public UInt32 ValidLifetime;
            public UInt32 PreferredLifetime;
            public UInt32 Metric;
            public IpForwardNative.NL_ROUTE_PROTOCOL Protocol;
            public Byte Loopback;
            public Byte AutoconfigureAddress;
            public Byte Publish;
            public Byte Immortal;
            public UInt32 Age;
            public IpForwardNative.NL_ROUTE_ORIGIN Origin;
        }

        internal struct IPFORWARD_TABLE2
        {
            public UInt32 NumEntries;
            /// <summary>
            /// SizeConst = 1 marshals only the first row. The rest of the NumEntries rows follow it
            /// in the native buffer and have to be read from there by offset.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public IPFORWARD_ROW2[] Table;
        }

        public struct IPForwardTable
        {
            public UInt32 Size;
            /// <summary>
            /// As in IPFORWARD_TABLE2, only one row is declared here; Size gives the real count,
            /// and the remaining rows lie after the first in unmanaged memory.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public IPFORWARDROW[] Table;
        }

        internal struct IP_ADDRESS_PREFIX
        {
            public IpRouting.Native.SOCKADDR_INET Prefix;
            public UInt32 PrefixLength;
        }

        internal struct MIB_IPINTERFACE_ROW
        {
            /// <summary>
            /// Only Family, InterfaceLuid and InterfaceIndex are writable. Every other field is
            /// readonly, so managed code can read values the native side fills in but can't set
            /// them.
            /// </summary>
            public UInt32 Family;
            public UInt64 InterfaceLuid;
            public UInt32 InterfaceIndex;
            public readonly UInt32 MaxReassemblySize;
            public readonly UInt64 InterfaceIdentifier;
            public readonly UInt32 MinRouterAdvertisementInterval;
            public readonly UInt32 MaxRouterAdvertisementInterval;
            public readonly Byte AdvertisingEnabled;
            public readonly Byte ForwardingEnabled;
            public readonly Byte WeakHostSend;
            public readonly Byte WeakHostReceive;
            public readonly Byte UseAutomaticMetric;
            public readonly Byte UseNeighborUnreachabilityDetection;
            public readonly Byte ManagedAddressConfigurationSupported;
            public readonly Byte OtherStatefulConfigurationSupported;
            public readonly Byte AdvertiseDefaultRoute;
            public readonly UInt32 RouterDiscoveryBehavior;
            public readonly UInt32 DadTransmits;
            public readonly UInt32 BaseReachableTime;
            public readonly UInt32 RetransmitTime;
            public readonly UInt32 PathMtuDiscoveryTimeout;
            public readonly UInt32 LinkLocalAddressBehavior;
            public readonly UInt32 LinkLocalAddressTimeout;
            /// <summary>
            /// Sixteen separate UInt32 fields take the place of a fixed-length array, so the row
            /// keeps its full native size without needing array marshaling.
            /// </summary>
            public readonly UInt32 ZoneIndice0;
            public readonly UInt32 ZoneIndice1;
            public readonly UInt32 ZoneIndice2;
            public readonly UInt32 ZoneIndice3;
            public readonly UInt32 ZoneIndice4;
            public readonly UInt32 ZoneIndice5;
            public readonly UInt32 ZoneIndice6;
            public readonly UInt32 ZoneIndice7;
            public readonly UInt32 ZoneIndice8;
            public readonly UInt32 ZoneIndice9;
            public readonly UInt32 ZoneIndice10;
            public readonly UInt32 ZoneIndice11;
            public readonly UInt32 ZoneIndice12;
            public readonly UInt32 ZoneIndice13;
            public readonly UInt32 ZoneIndice14;
            public readonly UInt32 ZoneIndice15;
            public readonly UInt32 SitePrefixLength;
            public readonly UInt32 Metric;
            public readonly UInt32 NlMtu;
            public readonly Byte Connected;
            public readonly Byte SupportsWakeUpPatterns;
            public readonly Byte SupportsNeighborDiscovery;
            public readonly Byte SupportsRouterDiscovery;
            public readonly UInt32 ReachableTime;
            public readonly Byte TransmitOffload;
            public readonly Byte ReceiveOffload;
            public readonly Byte DisableDefaultRoutes;
        }
    }
}
