/*
 * Configures the IPv4 side of a tunnel adapter, identified by its LUID, through iphlpapi: it adds
 * one unicast address, changes the interface MTU, and deletes every IPv4 unicast address bound to
 * the adapter. Each public method fills or reads a native row, calls the matching Win32 function
 * and logs the result. The two setters return the Win32 code, 0 meaning success, while the removal
 * throws Win32Exception. The removal walks the raw table from GetUnicastIpAddressTable by pointer
 * arithmetic, so it depends on the row size and LUID offset computed once in static fields. That
 * size is checked against 80 bytes before every walk.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using NLog;
using Zenrora.VpnHost;

namespace TunnelInterfaceNative
{
    /// <summary>
    /// Configures the WireGuard interface itself (IP address, MTU) via the Win32 IP Helper
    /// API (<c>InitializeUnicastIpAddressEntry</c>, <c>SetIpInterfaceEntry</c>).
    /// </summary>
    internal static class TunnelAddressNative
    {
        #region Logging
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        #endregion

        #region P/Invoke

        /// <summary>
        /// The <c>MIB_IPINTERFACE_ROW</c> used to set per-interface options. Must match the
        /// Win32 layout field-for-field. Only <c>nlMtu</c> and <c>SitePrefixLength</c> are modified.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_IPINTERFACE_ROW
        {
            /// <summary>
            /// Field order and widths fix the marshalled offsets, so GetIpInterfaceEntry fills and
            /// SetIpInterfaceEntry reads each value at the position given here; reordering or
            /// resizing any field shifts every field after it.
            /// </summary>
            [MarshalAs(UnmanagedType.U2)]   public ushort Family;
            [MarshalAs(UnmanagedType.U8)]   public ulong InterfaceLuid;
            [MarshalAs(UnmanagedType.U4)]   public uint InterfaceIndex;
            [MarshalAs(UnmanagedType.U4)]   public uint MaxReassemblySize;
            [MarshalAs(UnmanagedType.U8)]   public ulong InterfaceIdentifier;
            [MarshalAs(UnmanagedType.U4)]   public uint MinRouterAdvertisementInterval;
            [MarshalAs(UnmanagedType.U4)]   public uint MaxRouterAdvertisementInterval;
            [MarshalAs(UnmanagedType.U1)]   public byte AdvertisingEnabled;
            [MarshalAs(UnmanagedType.U1)]   public byte ForwardingEnabled;
            [MarshalAs(UnmanagedType.U1)]   public byte WeakHostSend;
            [MarshalAs(UnmanagedType.U1)]   public byte WeakHostReceive;
            [MarshalAs(UnmanagedType.U1)]   public byte UseAutomaticMetric;
            [MarshalAs(UnmanagedType.U1)]   public byte UseNeighborUnreachabilityDetection;
            [MarshalAs(UnmanagedType.U1)]   public byte ManagedAddressConfigurationSupported;
            [MarshalAs(UnmanagedType.U1)]   public byte OtherStatefulConfigurationSupported;
            [MarshalAs(UnmanagedType.U1)]   public byte AdvertiseDefaultRoute;
            [MarshalAs(UnmanagedType.U4)]   public uint RouterDiscoveryBehavior;
            [MarshalAs(UnmanagedType.U4)]   public uint DadTransmits;
            [MarshalAs(UnmanagedType.U4)]   public uint BaseReachableTime;
            [MarshalAs(UnmanagedType.U4)]   public uint RetransmitTime;
            [MarshalAs(UnmanagedType.U4)]   public uint PathMtuDiscoveryTimeout;
            [MarshalAs(UnmanagedType.U4)]   public uint LinkLocalAddressBehavior;
            [MarshalAs(UnmanagedType.U4)]   public uint LinkLocalAddressTimeout;
            /// <summary>
            /// The sixteen ZoneIndice fields take consecutive 4-byte slots, so SitePrefixLength,
            /// Metric and NlMtu land after all sixteen.
            /// </summary>
            [MarshalAs(UnmanagedType.U4)]   public uint ZoneIndice0;
            [MarshalAs(UnmanagedType.U4)]   public uint ZoneIndice1;
            [MarshalAs(UnmanagedType.U4)]   public uint ZoneIndice2;
            [MarshalAs(UnmanagedType.U4)]   public uint ZoneIndice3;
            [MarshalAs(UnmanagedType.U4)]   public uint ZoneIndice4;
            [MarshalAs(UnmanagedType.U4)]   public uint ZoneIndice5;
            [MarshalAs(UnmanagedType.U4)]   public uint ZoneIndice6;
            [MarshalAs(UnmanagedType.U4)]   public uint ZoneIndice7;
            [MarshalAs(UnmanagedType.U4)]   public uint ZoneIndice8;
            [MarshalAs(UnmanagedType.U4)]   public uint ZoneIndice9;
            [MarshalAs(UnmanagedType.U4)]   public uint ZoneIndice10;
            [MarshalAs(UnmanagedType.U4)]   public uint ZoneIndice11;
            [MarshalAs(UnmanagedType.U4)]   public uint ZoneIndice12;
            [MarshalAs(UnmanagedType.U4)]   public uint ZoneIndice13;
            [MarshalAs(UnmanagedType.U4)]   public uint ZoneIndice14;
            [MarshalAs(UnmanagedType.U4)]   public uint ZoneIndice15;
            [MarshalAs(UnmanagedType.U4)]   public uint SitePrefixLength;
            [MarshalAs(UnmanagedType.U4)]   public uint Metric;
            [MarshalAs(UnmanagedType.U4)]   public uint NlMtu;
            [MarshalAs(UnmanagedType.U1)]   public byte Connected;
            [MarshalAs(UnmanagedType.U1)]   public byte SupportsWakeUpPatterns;
            [MarshalAs(UnmanagedType.U1)]   public byte SupportsNeighborDiscovery;
            [MarshalAs(UnmanagedType.U1)]   public byte SupportsRouterDiscovery;
            [MarshalAs(UnmanagedType.U4)]   public uint ReachableTime;
            [MarshalAs(UnmanagedType.U1)]   public byte TransmitOffload;
            [MarshalAs(UnmanagedType.U1)]   public byte ReceiveOffload;
            [MarshalAs(UnmanagedType.U1)]   public byte DisableDefaultRoutes;
        }

        /// <summary>
        /// Mirrors the documented <c>MIB_UNICASTIPADDRESS_ROW</c> field for field.
        /// <see cref="InitializeUnicastIpAddressEntry"/> and
        /// <see cref="CreateUnicastIpAddressEntry"/> expect it to marshal to 80 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct MIB_UNICASTIPADDRESS_ROW
        {
            /// <summary>
            /// Address comes first, so InterfaceLuidOffset, and with it the table walk in
            /// RemoveStaleAddresses, depends on how SOCKADDR_INET marshals.
            /// </summary>
            public SOCKADDR_INET Address;
            [MarshalAs(UnmanagedType.U8)]   public ulong InterfaceLuid;
            [MarshalAs(UnmanagedType.U4)]   public uint InterfaceIndex;
            [MarshalAs(UnmanagedType.I4)]   public int PrefixOrigin;
            [MarshalAs(UnmanagedType.I4)]   public int SuffixOrigin;
            [MarshalAs(UnmanagedType.U4)]   public uint ValidLifetime;
            [MarshalAs(UnmanagedType.U4)]   public uint PreferredLifetime;
            [MarshalAs(UnmanagedType.U1)]   public byte OnLinkPrefixLength;
            [MarshalAs(UnmanagedType.U1)]   public byte SkipAsSource;
            [MarshalAs(UnmanagedType.I4)]   public int DadState;
            [MarshalAs(UnmanagedType.U4)]   public uint ScopeId;
            [MarshalAs(UnmanagedType.I8)]   public long CreationTimeStamp;
        }


        /// <summary>
        /// Fills the row with the API's defaults; AssignTunnelAddress then overwrites only the
        /// LUID, address, prefix length and DAD state.
        /// </summary>
        [DllImport("iphlpapi.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern void InitializeUnicastIpAddressEntry(out MIB_UNICASTIPADDRESS_ROW row);

        [DllImport("iphlpapi.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern uint CreateUnicastIpAddressEntry(ref MIB_UNICASTIPADDRESS_ROW row);

        [DllImport("iphlpapi.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern uint GetIpInterfaceEntry(ref MIB_IPINTERFACE_ROW row);

        [DllImport("iphlpapi.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern uint SetIpInterfaceEntry(ref MIB_IPINTERFACE_ROW row);

        /// <summary>
        /// The API allocates the table and hands back its address; that pointer must be released
        /// with FreeMibTable whatever happens afterwards.
        /// </summary>
        [DllImport("iphlpapi.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern uint GetUnicastIpAddressTable(ushort family, out nint table);

        /// <summary>
        /// Takes a pointer to a row inside the table, so rows can be deleted in place without
        /// copying them into managed memory.
        /// </summary>
        [DllImport("iphlpapi.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern uint DeleteUnicastIpAddressEntry(nint row);

        [DllImport("iphlpapi.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern void FreeMibTable(nint memory);

        #endregion

        #region Public API

        /// <summary>
        /// Assigns the tunnel address to the WireGuard interface
        /// (<c>InitializeUnicastIpAddressEntry</c> + <c>CreateUnicastIpAddressEntry</c>).
        /// An address that already exists counts as success.
        /// </summary>
        /// <param name="interfaceLuid">The adapter's LUID.</param>
        public static uint AssignTunnelAddress(
            ulong interfaceLuid,
            IPAddress address,
            byte prefixLength)
        {
            // Null or non-IPv4 input returns 87 without any native call, so nothing on the adapter
            // changes.
            if (address == null || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            {
                Logger.Error($"Tunnel address '{address}' is not IPv4; cannot assign it to the interface.");
                return ERROR_INVALID_PARAMETER;
            }

            // Starting from the initialized row keeps every field not set below at the value the
            // API chose.
            InitializeUnicastIpAddressEntry(out MIB_UNICASTIPADDRESS_ROW row);
            row.InterfaceLuid = interfaceLuid;
            row.Address.Ipv4.sin_family = AF_INET;
            // GetAddressBytes yields the four bytes in network order; BitConverter packs them in
            // host order, so on a little-endian host the uint's memory holds those same bytes in
            // network order, which is what sin_addr carries.
            row.Address.Ipv4.sin_addr = BitConverter.ToUInt32(address.GetAddressBytes(), 0);
            row.OnLinkPrefixLength = prefixLength;
            row.DadState = NL_DAD_STATE_PREFERRED; // skip duplicate-address detection

            uint result = CreateUnicastIpAddressEntry(ref row);
            if (result == 0 || result == 5010u /* ERROR_OBJECT_ALREADY_EXISTS */)
            {
                Logger.Info($"Assigned tunnel interface address {address}/{prefixLength} (result {result}).");
                return 0;
            }

            // Any other code goes back unchanged; WindowsTunnelRouter.SetName turns a nonzero
            // return into a Win32Exception.
            Logger.Error($"CreateUnicastIpAddressEntry failed for {address}/{prefixLength}: Win32 {result}");
            return result;
        }

        /// <summary>
        /// Sets the tunnel interface MTU (<c>GetIpInterfaceEntry</c> + <c>SetIpInterfaceEntry</c>).
        /// Clears <c>SitePrefixLength</c> so the MTU applies to the whole interface.
        /// </summary>
        public static uint SetInterfaceMtu(ulong interfaceLuid, uint mtu)
        {
            // Family and LUID are the keys GetIpInterfaceEntry uses to locate the row; it fills
            // every other field.
            var row = new MIB_IPINTERFACE_ROW { Family = AF_INET, InterfaceLuid = interfaceLuid };
            // Reading first means SetIpInterfaceEntry writes back every setting except the two
            // changed below, exactly as the stack reported them.
            uint result = GetIpInterfaceEntry(ref row);
            if (result != 0)
            {
                Logger.Error($"GetIpInterfaceEntry failed for the tunnel interface: Win32 {result}");
                return result;
            }

            // The value is passed through unchecked; any range rule is left to
            // SetIpInterfaceEntry's return code.
            row.NlMtu = mtu;
            row.SitePrefixLength = 0;
            result = SetIpInterfaceEntry(ref row);
            if (result != 0)
            {
                Logger.Error($"SetIpInterfaceEntry failed setting MTU {mtu}: Win32 {result}");
                return result;
            }

            Logger.Info($"Set tunnel interface MTU to {mtu}.");
            return 0;
        }

        /// <summary>
        /// Deletes every IPv4 unicast address assigned to <paramref name="interfaceLuid"/>.
        /// </summary>
        public static void RemoveStaleAddresses(ulong interfaceLuid)
        {
            // Runs before the table is read, so a layout mismatch throws before anything is
            // deleted.
            AssertRowLayout();
            // Only the AF_INET table is requested, so IPv6 addresses on the adapter are left
            // alone.
            uint result = GetUnicastIpAddressTable(AF_INET, out nint tablePtr);
            if (result != 0)
            {
                Logger.Error($"GetUnicastIpAddressTable failed: Win32 {result}");
                // Unlike the two setters, a failure here throws rather than returning the code.
                throw new Win32Exception(unchecked((int)result), "Failed to read the unicast address table");
            }

            try
            {
                // The table starts with a 4-byte entry count.
                int numEntries = System.Runtime.InteropServices.Marshal.ReadInt32(tablePtr);
                int removed = 0;
                // Row i starts at tablePtr + 8 + i * 80; for example, the third row (i = 2) starts
                // 168 bytes in.
                for (int i = 0; i < numEntries; i++)
                {
                    // Rows follow the 8-byte table header.
                    nint rowPtr = tablePtr + TABLE_HEADER_SIZE + i * RowSize;
                    // Reads only the LUID in place rather than copying the whole row.
                    long luid = System.Runtime.InteropServices.Marshal.ReadInt64(rowPtr, InterfaceLuidOffset);
                    if (luid != (long)interfaceLuid)
                        continue;

                    uint deleteResult = DeleteUnicastIpAddressEntry(rowPtr);
                    // ERROR_NOT_FOUND means the entry no longer exists; it is skipped without
                    // counting or logging.
                    if (deleteResult != ERROR_NOT_FOUND)
                    {
                        if (deleteResult != 0)
                        {
                            // Any other failure ends the loop; deletions already made stay, and
                            // the finally block still frees the table.
                            throw new Win32Exception(
                                unchecked((int)deleteResult),
                                $"Failed to remove stale tunnel address {DescribeAddress(rowPtr)}");
                        }
                        removed++;
                        // DescribeAddress reads the row from table memory, which stays allocated
                        // until the finally block even after the entry is deleted.
                        Logger.Info($"Removed tunnel address {DescribeAddress(rowPtr)}.");
                    }
                }
                if (removed > 0)
                    Logger.Info($"Removed {removed} tunnel address(es).");
            }
            finally
            {
                // Runs on every path, including the exceptions thrown inside the loop.
                FreeMibTable(tablePtr);
            }
        }

        #endregion

        #region Helpers

        private const int AF_INET = 2;
        private const uint ERROR_INVALID_PARAMETER = 87;
        private const uint ERROR_NOT_FOUND = 1168;
        /// <summary>
        /// Offset of the first row, past the entry count at offset 0.
        /// </summary>
        private const int TABLE_HEADER_SIZE = 8;
        private const int NL_DAD_STATE_PREFERRED = 4;
        /// <summary>
        /// The row size both the pointer arithmetic and the struct's declaration assume.
        /// </summary>
        private const int ExpectedRowSize = 80;
        /// <summary>
        /// Computed once at type initialization and shared by the layout check and every table
        /// walk.
        /// </summary>
        private static readonly int RowSize = System.Runtime.InteropServices.Marshal.SizeOf<MIB_UNICASTIPADDRESS_ROW>();
        private static readonly int InterfaceLuidOffset =
            (int)System.Runtime.InteropServices.Marshal.OffsetOf<MIB_UNICASTIPADDRESS_ROW>("InterfaceLuid");

        /// <summary>
        /// Guards the pointer arithmetic: with a different size, row offsets and the LUID read
        /// would point into the wrong bytes.
        /// </summary>
        private static void AssertRowLayout()
        {
            if (RowSize != ExpectedRowSize)
                throw new InvalidOperationException(
                    $"MIB_UNICASTIPADDRESS_ROW marshals to {RowSize} bytes, expected {ExpectedRowSize}");
        }

        private static string DescribeAddress(nint rowPtr)
        {
            // Copies one row out of native memory so its address and prefix can be formatted.
            var row = System.Runtime.InteropServices.Marshal.PtrToStructure<MIB_UNICASTIPADDRESS_ROW>(rowPtr);
            var sa = new IPAddress(BitConverter.GetBytes(row.Address.Ipv4.sin_addr));
            return $"{sa}/{row.OnLinkPrefixLength}";
        }

        #endregion
    }
}
