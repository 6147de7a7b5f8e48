/*
 * Manages Windows IPv4 routing-table entries through iphlpapi: it adds host routes, removes them
 * again, and deletes and later restores an interface's default route. Routes added by AddRoute go
 * into a static list that is mirrored as JSON strings into ServiceSettings.AddedRoutes, so
 * RemoveAllAddedRoutes can delete them and keep only those whose deletion failed.
 * DeleteDefaultRoute saves the removed row and its metric offset into
 * ServiceSettings.DefaultRouteBackup. AllowIpAddressThroughDefaultRoute takes its gateway from
 * that backup when one exists, and RestoreDefaultRoute recreates the row and clears the backup.
 * Route metrics are set relative to the interface's current metric, and native calls receive rows
 * marshaled into unmanaged memory by InvokeWithRoute.
 */
namespace VpnRouting
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Runtime.InteropServices;
    using System.ServiceModel;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using DorlaTor.Core;

    internal class RouteManager
    {
        #region Private Members

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// This mask lets a route match exactly one destination address, as
        /// AllowIpAddressThroughDefaultRoute needs.
        /// </summary>
        private static readonly IPAddress HostMask = IPAddress.Parse("255.255.255.255");
        /// <summary>
        /// The list is static, so all instances share it. It holds each row that AddRoute created
        /// and that has not yet been removed, and every change is mirrored into
        /// ServiceSettings.AddedRoutes while the list's own lock is held.
        /// </summary>
        private static readonly System.Collections.Generic.List<IPFORWARDROW> AddedRouteList = new System.Collections.Generic.List<IPFORWARDROW>();
        /// <summary>
        /// Guards reads and writes of ServiceSettings.DefaultRouteBackup, together with deleting
        /// and restoring the default route, so these methods do not interleave their backup
        /// handling.
        /// </summary>
        private static readonly object DefaultRouteLock = new object();

        #endregion

        #region Native

        /// <summary>
        /// Called twice. With a zero buffer it writes the needed byte size to the ref argument,
        /// then it fills a buffer of that size. The bool asks for a sorted table.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("iphlpapi", EntryPoint = "GetIpForwardTable", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern int GetIpForwardTable(
            IntPtr p0,
            ref int p1,
            bool p2);

        /// <summary>
        /// Takes a pointer to a row that InvokeWithRoute has marshaled into unmanaged memory.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("iphlpapi", EntryPoint = "CreateIpForwardEntry", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern int CreateIpForwardEntry(
            IntPtr p0);

        /// <summary>
        /// Takes a pointer to a row that InvokeWithRoute has marshaled into unmanaged memory.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("iphlpapi", EntryPoint = "DeleteIpForwardEntry", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern int DeleteIpForwardEntry(
            IntPtr pRoute);

        /// <summary>
        /// Fills the row passed by ref, looked up by the family and interface fields already set in
        /// it, and returns 0 on success.
        /// </summary>
        [DllImport("Iphlpapi.dll", EntryPoint = "GetIpInterfaceEntry")]
        private static extern uint GetIpInterfaceEntry(ref MIB_IPINTERFACE_ROW p0);

        #endregion

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool AllowIpAddressThroughDefaultRoute(byte[] ipAddress)
        {
            IpForwardRowEnvelope defaultRoute = null;
            IPAddress gatewayAddr;
            int ifIndex;

            lock (DefaultRouteLock)
            {
                // Only the settings read happens under the lock. The backup is converted into a
                // local object so the rest of the method runs unlocked.
                JToken defaultRouteBackup = DorlaTor.Service.ServiceSettings.Instance.DefaultRouteBackup;
                // A JSON null token counts as no backup, the same test HasDefaultRouteBackup
                // applies.
                if (defaultRouteBackup != null && defaultRouteBackup.Type != JTokenType.Null)
                {
                    defaultRoute = defaultRouteBackup.ToObject<IpForwardRowEnvelope>();
                }
            }

            if (defaultRoute != null)
            {
                gatewayAddr = new IPAddress((long)defaultRoute.IpForwardRow.dwForwardNextHop);
                ifIndex = (int)defaultRoute.IpForwardRow.dwForwardIfIndex;
            }
            else
            {
                NetworkInterface iface = NetworkInterfaceHelper.GetBestInterfaceForAddress(IPAddress.Parse("0.0.0.0"));
                IPInterfaceProperties ipProperties;

                // ipProperties is assigned inside the condition and is only read once iface is
                // known to be non-null.
                if (iface == null || (ipProperties = iface.GetIPProperties()).GetIPv4Properties() == null)
                {
                    Logger.Warn("Could not determine the interface to allow ip address on");
                    return false;
                }

                // Only the first IPv4 gateway address is used; an interface with no IPv4 gateway
                // address throws here.
                gatewayAddr = ipProperties.GatewayAddresses.First(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Address;
                ifIndex = ipProperties.GetIPv4Properties().Index;
            }

            return AddRoute(new IPAddress(ipAddress), HostMask, new IPAddress(gatewayAddr.GetAddressBytes()), ifIndex);
        }

        /// <summary>
        /// Creates the route and records it only on success, so RemoveAllAddedRoutes can delete it
        /// later. A false result means nothing was recorded.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool AddRoute(IPAddress address, IPAddress mask, IPAddress gateway, int interfaceIndex)
        {
            IPFORWARDROW? route = CreateRoute(address, mask, gateway, interfaceIndex);
            if (route == null)
            {
                return false;
            }

            lock (AddedRouteList)
            {
                AddedRouteList.Add(route.Value);
                // The whole list is re-serialized each time, one JSON string per row, so the
                // settings hold the current set rather than a change.
                DorlaTor.Service.ServiceSettings.Instance.AddedRoutes = AddedRouteList.Select(ip => JsonConvert.SerializeObject(ip)).ToArray();
            }

            return route != null;
        }

        /// <summary>
        /// Deletes every recorded route. Rows that fail to delete stay listed and persisted, so a
        /// later call retries them. Returns true when the list is empty, or when every row was
        /// removed or already absent.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool RemoveAllAddedRoutes()
        {
            bool allRemoved = true;
            lock (AddedRouteList)
            {
                if (AddedRouteList.Count == 0)
                {
                    return true;
                }

                // Iterates over a copy because rows are removed from the list inside the loop,
                // which would break enumeration of the list itself.
                foreach (IPFORWARDROW route in AddedRouteList.ToArray())
                {
                    bool removed = RemoveRoute(route);
                    if (removed)
                    {
                        // Remove on a struct uses field-by-field equality, so it drops the first
                        // row with identical values.
                        AddedRouteList.Remove(route);
                    }

                    allRemoved &= removed;
                }

                // The settings are rewritten even when some deletions failed, so they list exactly
                // the rows that remain.
                DorlaTor.Service.ServiceSettings.Instance.AddedRoutes = AddedRouteList.Select(ip => JsonConvert.SerializeObject(ip)).ToArray();
            }

            return allRemoved;
        }

        /// <summary>
        /// Builds the native row from IPv4 addresses and adds it to the system table. Returns the
        /// row for tracking, or null when the native call fails.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private IPFORWARDROW? CreateRoute(IPAddress address, IPAddress mask, IPAddress gateway, int interfaceIndex)
        {
            var route = new IPFORWARDROW()
            {
                dwForwardDest = (uint)address.Address,
                dwForwardMask = (uint)mask.Address,
                dwForwardIfIndex = (uint)interfaceIndex,
                dwForwardNextHop = (uint)gateway.Address,
                dwForwardAge = 0,
                dwForwardType = 4, // Type of the route - indirect  [read more here - https://docs.microsoft.com/en-us/windows/win32/api/iprtrmib/ns-iprtrmib-mib_ipforwardrow]
                dwForwardProto = 3, //MIB_IPPROTO_NETMGMT, specifies a static route set by a local administrator
            };

            uint interfaceMetric = this.GetInterfaceMetric(route);

            // The metric is set 30 above the interface metric. An interface metric of 25 gives 55,
            // and an unreadable metric gives 30.
            route.dwForwardMetric1 = 30 + interfaceMetric;

            int resultCode = InvokeWithRoute(route, CreateIpForwardEntry);
            // A result of 5010 is treated as success just like 0, so the row is still returned and
            // tracked.
            if (resultCode == 0 || resultCode == 5010)
            {
                Logger.Info("Created ip route. dst: {0}, mask: {1}, gateway: {2}, if: {3}   ResultCode: {4}", address, mask, gateway, interfaceIndex, resultCode);
                return route;
            }
            else
            {
                Logger.Error(
                    "CreateIpForwardEntry returned {0} error code for dst: {1}, mask: {2}, gateway: {3}, if: {4}.",
                    resultCode,
                    address,
                    mask,
                    gateway,
                    interfaceIndex);
                return null;
            }
        }

        /// <summary>
        /// Deletes the first default route (destination and mask both 0) on the given interface. On
        /// success it stores that route and its metric offset as DefaultRouteBackup for
        /// RestoreDefaultRoute.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool DeleteDefaultRoute(int interfaceIndex)
        {
            lock (DefaultRouteLock)
            {
                IntPtr pIpForwardTable = IntPtr.Zero;
                int iSize = 0;
                // This first call only sizes the buffer: with a zero pointer and size 0, it writes
                // the needed size to iSize.
                int iResult = GetIpForwardTable(pIpForwardTable, ref iSize, true);
                pIpForwardTable = Marshal.AllocHGlobal(iSize);
                // Starts empty so the failure log below can report 0 rows when parsing is skipped.
                IPForwardTable forwardTable = new IPForwardTable { Table = new IPFORWARDROW[0] };
                try
                {
                    iResult = GetIpForwardTable(pIpForwardTable, ref iSize, true);
                    if (iResult == 0)
                    {
                        forwardTable = ParseForwardTable(pIpForwardTable);
                    }
                }
                finally
                {
                    // The buffer can be freed straight after parsing because ParseForwardTable
                    // copies every row into managed structs.
                    Marshal.FreeHGlobal(pIpForwardTable);
                }

                if (iResult != 0 || forwardTable.Table.Length == 0)
                {
                    Logger.Info(
                        "Could not delete default route - failed to get IpForwardTable. ResultCode: {0}, num rows: {1}",
                        iResult,
                        forwardTable.Table.Length);
                    return false;
                }

                IPFORWARDROW defaultRoute;
                if (!this.TryFindDefaultRoute(forwardTable.Table, interfaceIndex, out defaultRoute))
                {
                    Logger.Info("Could not delete default route on interface {0} since there are no default routes on this interface", interfaceIndex);
                    return false;
                }

                iResult = InvokeWithRoute(defaultRoute, DeleteIpForwardEntry);

                if (iResult == 0)
                {
                    Logger.Info("Successfully deleted default route");
                    // Example: a default route with metric 35 on an interface with metric 25
                    // stores an offset of 10. RestoreDefaultRoute later adds the interface metric
                    // current at that time.
                    uint baseMetric = GetInterfaceMetric(defaultRoute);
                    IpForwardRowEnvelope backup = new IpForwardRowEnvelope
                    {
                        IpForwardRow = defaultRoute,
                        MetricOffset = defaultRoute.dwForwardMetric1 - baseMetric
                    };

                    // Only a successful deletion writes the backup, and it replaces any earlier
                    // one.
                    DorlaTor.Service.ServiceSettings.Instance.DefaultRouteBackup = JToken.FromObject(backup);
                    return true;
                }
                else
                {
                    Logger.Error("Could not delete default route on interface {0} - DeleteIpForwardEntry returned error code: {1}", interfaceIndex, iResult);
                    return false;
                }
            }
        }

        /// <summary>
        /// First throws InvalidOperationException when no row matches. That exception becomes a
        /// false result with a zeroed row, which DeleteDefaultRoute discards.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool TryFindDefaultRoute(System.Collections.Generic.IEnumerable<IPFORWARDROW> routes, int interfaceIndex, out IPFORWARDROW defaultRoute)
        {
            try
            {
                defaultRoute = routes.First(r => r.dwForwardDest == 0 && r.dwForwardMask == 0 && r.dwForwardIfIndex == interfaceIndex);
                return true;
            }
            catch (InvalidOperationException)
            {
                defaultRoute = new IPFORWARDROW();
                return false;
            }
        }

        /// <summary>
        /// Recreates the backed-up default route with its metric rebuilt from the current interface
        /// metric. The backup is cleared only on success, so a failed restore can be retried.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool RestoreDefaultRoute()
        {
            lock (DefaultRouteLock)
            {
                if (!this.HasDefaultRouteBackup())
                {
                    Logger.Info("Could not restore default route since the backup does not exist.");
                    return false;
                }

                IpForwardRowEnvelope backup = DorlaTor.Service.ServiceSettings.Instance.DefaultRouteBackup.ToObject<IpForwardRowEnvelope>(new JsonSerializer());
                // IPFORWARDROW is a struct, so route is a copy and changing its metric leaves the
                // deserialized backup untouched.
                IPFORWARDROW route = backup.IpForwardRow;
                uint baseMetric = GetInterfaceMetric(route);
                route.dwForwardMetric1 = baseMetric + backup.MetricOffset;

                int resultCode = InvokeWithRoute(route, CreateIpForwardEntry);

                if (resultCode == 0 || resultCode == 5010)
                {
                    Logger.Info("Successfully restored default route. ResultCode: {0}", resultCode);
                    DorlaTor.Service.ServiceSettings.Instance.DefaultRouteBackup = null;
                    return true;
                }
                else
                {
                    Logger.Error(
                        "Could not restore default route - CreateIpForwardEntry returned {0} error code for {1}.",
                        resultCode,
                        new IPAddress((long)route.dwForwardDest));
                    return false;
                }
            }
        }

        /// <summary>
        /// Deletes one row and reports whether it is now absent from the table.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool RemoveRoute(IPFORWARDROW route)
        {
            int resultCode = InvokeWithRoute(route, DeleteIpForwardEntry);
            IPAddress dest = new IPAddress((long)route.dwForwardDest);
            IPAddress mask = new IPAddress((long)route.dwForwardMask);
            if (resultCode == 0)
            {
                Logger.Info("Successfully removed route. dst: {0}, mask: {1}", dest, mask);
                return true;
            }

            // Per the log text, codes 2 and 1168 mean the route is not in the table. This counts
            // as removed, so RemoveAllAddedRoutes drops the row from its list.
            if (resultCode == 2 || resultCode == 1168)
            {
                Logger.Info(
                    "Could not remove remote route from the ip routing table, since it does not exist in there. dst: {0}, mask: {1}",
                    dest,
                    mask);
                return true;
            }

            Logger.Error(
                "Could not remove remote route - DeleteIpForwardEntry returned {0} error code for dst: {1}, mask: {2}.",
                resultCode,
                dest,
                mask);
            return false;
        }

        /// <summary>
        /// Reads the IPv4 metric of the route's interface. It returns 0 on OS major versions below
        /// 6 or when the lookup fails, and callers then use their metric values as absolute
        /// numbers.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private uint GetInterfaceMetric(IPFORWARDROW route)
        {
            uint defaultValue = 0;

            if (System.Environment.OSVersion.Version.Major >= 6)
            {
                var row = new MIB_IPINTERFACE_ROW();
                row.Family = 2; //AF_INET - The Internet Protocol version 4 (IPv4) address family.
                // A zero LUID makes the lookup go by InterfaceIndex.
                row.InterfaceLuid = 0;
                row.InterfaceIndex = route.dwForwardIfIndex;
                uint errorCode = GetIpInterfaceEntry(ref row);
                if (errorCode == 0)
                {
                    defaultValue = row.Metric;
                }
                else
                {
                    Logger.Warn("Faied to get interface metric. Error code: {0}, interface index: {1}", errorCode, route.dwForwardIfIndex);
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// A JSON null token counts as no backup, the same test AllowIpAddressThroughDefaultRoute
        /// applies.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool HasDefaultRouteBackup()
        {
            return DorlaTor.Service.ServiceSettings.Instance.DefaultRouteBackup != null
                && !(DorlaTor.Service.ServiceSettings.Instance.DefaultRouteBackup.Type == JTokenType.Null);
        }

        /// <summary>
        /// The buffer holds a row count followed by the rows laid end to end. The struct read here
        /// only supplies the count.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static IPForwardTable ParseForwardTable(IntPtr buffer)
        {
            var table = (IPForwardTable)Marshal.PtrToStructure(buffer, typeof(IPForwardTable));
            var rows = new IPFORWARDROW[table.Size];

            // Marshal.SizeOf on the uint count gives 4, so the rows start 4 bytes in. Each row is
            // 14 uints (56 bytes), so three rows sit at offsets 4, 60 and 116.
            IntPtr ptrInListHead = new IntPtr(buffer.ToInt64() + Marshal.SizeOf(table.Size));

            for (int i = 0; i < table.Size; i++)
            {
                rows[i] = (IPFORWARDROW)Marshal.PtrToStructure(ptrInListHead, typeof(IPFORWARDROW));
                ptrInListHead = new IntPtr(ptrInListHead.ToInt64() + Marshal.SizeOf(typeof(IPFORWARDROW)));
            }

            table.Table = rows;
            return table;
        }

        /// <summary>
        /// Marshals one row into newly allocated unmanaged memory for the duration of the native
        /// call and returns the call's result code.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int InvokeWithRoute(IPFORWARDROW route, System.Func<IntPtr, int> action)
        {
            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IPFORWARDROW)));

            try
            {
                Marshal.StructureToPtr(route, ptr, true);
                return action(ptr);
            }
            finally
            {
                //Free the buffer memory after the message was sent
                Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// Field order and uint widths mirror the native forward-row layout. Marshaling copies
        /// fields in declaration order, so reordering them would misplace every value.
        /// </summary>
        [ComVisibleAttribute(false)]
        internal struct IPFORWARDROW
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
        /// Only Size is used from the marshaled struct. The one-element inline array is replaced by
        /// the rows that ParseForwardTable reads.
        /// </summary>
        [ComVisible(false)]
        internal struct IPForwardTable
        {
            public uint Size;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public IPFORWARDROW[] Table;
        }

        /// <summary>
        /// The layout must match the native interface row exactly, since the native call writes the
        /// whole struct in place. Only Family, InterfaceLuid and InterfaceIndex are inputs, and
        /// only Metric is read back.
        /// </summary>
        [ComVisible(false)]
        private struct MIB_IPINTERFACE_ROW
        {
            public uint Family;
            public ulong InterfaceLuid;
            public uint InterfaceIndex;
            public readonly uint MaxReassemblySize;
            public readonly ulong InterfaceIdentifier;
            public readonly uint MinRouterAdvertisementInterval;
            public readonly uint MaxRouterAdvertisementInterval;
            public readonly byte AdvertisingEnabled; //BOOLEAN
            public readonly byte ForwardingEnabled;  //BOOLEAN
            public readonly byte WeakHostSend;       //BOOLEAN
            public readonly byte WeakHostReceive;    //BOOLEAN
            public readonly byte UseAutomaticMetric; //BOOLEAN
            public readonly byte UseNeighborUnreachabilityDetection;  //BOOLEAN
            public readonly byte ManagedAddressConfigurationSupported; //BOOLEAN
            public readonly byte OtherStatefulConfigurationSupported;  //BOOLEAN
            public readonly byte AdvertiseDefaultRoute;  //BOOLEAN
            public readonly uint RouterDiscoveryBehavior; //NL_ROUTER_DISCOVERY_BEHAVIOR; 
            public readonly uint DadTransmits;
            public readonly uint BaseReachableTime;
            public readonly uint RetransmitTime;
            public readonly uint PathMtuDiscoveryTimeout;
            public readonly uint LinkLocalAddressBehavior; //LinkLocalAddressBehavior;
            public readonly uint LinkLocalAddressTimeout;
            /// <summary>
            /// ZoneIndice0 through ZoneIndice15 take the place of a fixed array of 16 uints.
            /// </summary>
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
            public readonly uint SitePrefixLength;
            public readonly uint Metric;
            public readonly uint NlMtu;
            public readonly byte Connected; //BOOLEAN
            public readonly byte SupportsWakeUpPatterns; //BOOLEAN
            public readonly byte SupportsNeighborDiscovery; //BOOLEAN
            public readonly byte SupportsRouterDiscovery; //BOOLEAN
            public readonly uint ReachableTime;
            public readonly byte TransmitOffload; //NL_INTERFACE_OFFLOAD_PREFERENCE;
            public readonly byte ReceiveOffload;  //NL_INTERFACE_OFFLOAD_PREFERENCE;
            public readonly byte DisableDefaultRoutes;  //BOOLEAN;
        }

        /// <summary>
        /// Persisted as a JToken in DefaultRouteBackup. MetricOffset is the route metric minus the
        /// interface metric at the time of deletion.
        /// </summary>
        private class IpForwardRowEnvelope
        {
            public IPFORWARDROW IpForwardRow { get; set; }

            public uint MetricOffset { get; set; }
        }
    }
}
