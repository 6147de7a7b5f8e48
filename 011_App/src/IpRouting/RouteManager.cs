/*
 * Reads and edits the Windows IPv4 routing table through the IP Helper API, and dumps adapters and
 * both route tables for diagnostics. Reads use the two-call pattern: a first GetIpForwardTable
 * call reports the buffer size, a second fills the buffer, and MarshalIPForwardTable copies the
 * rows into managed structs before the buffer is freed. A default-route flow spans several
 * methods: DeleteDefaultRoute removes an interface's default route and saves it in
 * ServiceSettings.Instance.DefaultRouteBackup, AllowIpAddressRoute reuses that saved gateway and
 * interface for single-host routes, and RestoreDefaultRoute re-adds the saved route and clears the
 * backup. Most methods that touch the default route or the backup hold one static lock, so they
 * never interleave across instances. Several public methods delete or create routes regardless of
 * what their names suggest, so read each body before calling it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using NetworkChecks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using Zenrora.CrossSolution;
using DorlaTor.Core;
using DorlaTor.Core.Misc;
using DorlaTor.Service;
using static NativeRouting.IpHelperNative;

namespace IpRouting
{
    /// <summary>
    /// Every route change goes through CreateOrDeleteIpForwardEntry, which hands an IPFORWARDROW to
    /// the native create or delete call.
    /// </summary>
    public class RouteManager : INetworkChecker
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Used as the mask of routes built by AllowIpAddressRoute, so each one is a single-host
        /// route that matches only its exact destination.
        /// </summary>
        private static readonly IPAddress SampleRouteAddress = IPAddress.Parse("255.255.255.255");

        /// <summary>
        /// Static, so it serialises the default-route and backup operations across every
        /// RouteManager instance, not just one object.
        /// </summary>
        private static readonly object _defalutRouteFlowL = new object();

        /// <summary>
        /// Status returned by GetIpForwardTable when the supplied buffer is too small; the new
        /// required size is then written back through the ref parameter.
        /// </summary>
        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        /// <summary>
        /// Route creation treats this status like success, so adding a route that already exists
        /// does not count as a failure.
        /// </summary>
        private const int ERROR_OBJECT_ALREADY_EXISTS = 5010;
        /// <summary>
        /// Values written into dwForwardType and dwForwardProto of every row this class creates;
        /// EnumerateGatewaysExcludingInterface also filters on ForwardTypeIndirect.
        /// </summary>
        private const uint ForwardTypeIndirect = 4;
        private const uint ForwardProtoNetMgmt = 3;

        #region External Dll's
        /// <summary>
        /// Called with IntPtr.Zero and a size of 0 to learn the needed buffer size, then again with
        /// a buffer of that size; bOrder asks the API to sort the rows.
        /// </summary>
        [DllImport("iphlpapi", CharSet = CharSet.Auto)]
        static extern int GetIpForwardTable(IntPtr pIpForwardTable, ref int pdwSize, bool bOrder);
        /// <summary>
        /// Unlike the older call, this one allocates the table itself, and the caller must release
        /// it with FreeMibTable.
        /// </summary>
        [DllImport("iphlpapi", CharSet = CharSet.Auto)]
        static extern int GetIpForwardTable2(AddressFamily family, out IntPtr ppIpForwardTable2);
        [DllImport("iphlpapi", CharSet = CharSet.Auto)]
        static private extern int CreateIpForwardEntry(IntPtr pRoute);
        [DllImport("iphlpapi", CharSet = CharSet.Auto)]
        static private extern int DeleteIpForwardEntry(IntPtr pRoute);

        /// <summary>
        /// Reads one interface row selected by family and interface index (or LUID);
        /// GetInterfaceMetric uses it to fetch the interface metric.
        /// </summary>
        [DllImport("Iphlpapi.dll")]
        internal static extern uint GetIpInterfaceEntry(ref MIB_IPINTERFACE_ROW pipRow);
        [DllImport("Iphlpapi.dll", SetLastError = true)]
        internal static extern uint SetIpInterfaceEntry(ref MIB_IPINTERFACE_ROW pipRow);
        [DllImport("Iphlpapi.dll")]
        internal static extern uint FlushIpPathTable(ushort Family);
        [DllImport("iphlpapi", CharSet = CharSet.Auto)]
        static extern void FreeMibTable(IntPtr pIpForwardTable);
        #endregion

        #region Native Utils
        /// <summary>
        /// Returns the filled native buffer, or null on any failure, so callers must check for null
        /// before reading it.
        /// </summary>
        private static UnmanagedMemory AllocateIpForwardTable(bool order = true, int maxRetries = 5)
        {
            UnmanagedMemory table = null;
            int tableSize = 0; //starting table size
            // The first call only measures: with a null buffer the expected status is
            // ERROR_INSUFFICIENT_BUFFER, and tableSize now holds the required byte count.
            int result = GetIpForwardTable(IntPtr.Zero, ref tableSize, order);
            if (result != ERROR_INSUFFICIENT_BUFFER)
            {
                Logger.Warn($"GetIpForwardTable: Unexpected API result on first call: {result}");
                return table;
            }

            int retries;
            // The table can grow between the size query and the fill, so each pass allocates the
            // latest tableSize and tries again, up to maxRetries times.
            for (retries = 0; result == ERROR_INSUFFICIENT_BUFFER && retries < maxRetries; retries++)
            {
                // Ensure we don't leak memory
                table = new UnmanagedMemory(tableSize);
                try
                {
                    result = GetIpForwardTable(table.get(), ref tableSize, order);
                }
                finally
                {
                    // Ensure we don't leak memory
                    if (result != 0)
                    {
                        // Any non-zero status, including another too-small result, frees this
                        // pass's buffer before the next allocation, so at most one buffer is held
                        // at a time.
                        table.Dispose();
                        table = null;
                    }
                }
            }

            if (result != 0)
            {
                Logger.Warn($"GetIpForwardTable: failed after {retries} attempts. Status = {result}");
            }

            return table;
        }

        /// <summary>
        /// On success the rows are copied into managed structs before FreeMibTable releases the
        /// native table, so the returned value does not point into freed memory.
        /// </summary>
        private static bool TryFetchIPForwardTable(AddressFamily family, out IPFORWARD_TABLE2 table)
        {
            IntPtr pForwardTable;
            int dwStatus = GetIpForwardTable2(family, out pForwardTable);
            if (dwStatus == 0)
            {
                table = MarshalIPForwardTable2(pForwardTable);
                FreeMibTable(pForwardTable);
                return true;
            }
            else
            {
                Logger.Error("GetIpForwardTable2 failed with error code: " + dwStatus);
                // On failure the out value is an empty default struct whose Table is null, so
                // callers should read it only when the method returns true.
                table = new IPFORWARD_TABLE2();
                return false;
            }
        }

        /// <summary>
        /// Returns 0 both when the OS major version is below 6 and when the lookup fails, so a zero
        /// metric may mean "unknown" rather than a real zero.
        /// </summary>
        public static uint GetInterfaceMetric(uint index)
        {
            uint metric = 0;
            if (Environment.OSVersion.Version.Major >= 6) // windows 6 and above
            {
                MIB_IPINTERFACE_ROW row = new MIB_IPINTERFACE_ROW();
                // Family 2 is AF_INET and the LUID is left at zero, so the interface is looked up
                // by its IPv4 index alone.
                row.Family = 2;
                row.InterfaceLuid = 0;
                row.InterfaceIndex = index;
                uint res = GetIpInterfaceEntry(ref row);
                if (res == 0)
                {
                    metric = row.Metric;
                }
                else
                {
                    Logger.Warn("Faied to get interface metric. Error code: {0}, interface index: {1}", res, index);
                }
            }
            return metric;
        }

        public static IPForwardTable ReadForwardTable(bool order = true)
        {
            // The buffer is disposed when the using block ends; the returned table holds managed
            // copies of the rows, so it stays valid afterwards.
            using (var table = AllocateIpForwardTable(order))
            {
                return MarshalIPForwardTable(table.get());
            }
        }

        private bool TryGetDefaultRoute(IEnumerable<IPFORWARDROW> table, int interfaceIndex, out IPFORWARDROW row)
        {
            try
            {
                // First throws InvalidOperationException when nothing matches, and the catch below
                // turns that into a false return.
                row = table.First(r => { return (r.dwForwardDest == 0) && (r.dwForwardMask == 0) && (r.dwForwardIfIndex == interfaceIndex); });
                return true;
            }
            catch (InvalidOperationException)
            {
                Logger.Warn($"Could not find the default route on interface {interfaceIndex}");
                row = new IPFORWARDROW();
                return false;
            }
        }
        #endregion

        #region Route Info Functions
        /// <summary>
        /// Scans every row and keeps overwriting ifIndex, so the result is the interface of the
        /// last default route in table order, or -1 when there is none.
        /// </summary>
        public int GetDefaultRouteInterfaceIndex()
        {
            var ifIndex = -1;
            foreach (var row in ReadForwardTable().Table)
            {
                if (row.dwForwardDest == 0 && row.dwForwardMask == 0)
                {
                    ifIndex = (int)row.dwForwardIfIndex;
                }
            }
            return ifIndex;
        }

        /// <summary>
        /// An iterator: nothing runs until enumeration starts, and the lock is held from the first
        /// MoveNext until enumeration completes or the enumerator is disposed.
        /// </summary>
        public IEnumerable<IPAddress> EnumerateDefaultGateways()
        {
            lock (_defalutRouteFlowL)
            {
                IntPtr pForwardTable = IntPtr.Zero;
                int bufferSize = 0;

                // This size-only call's status is overwritten right away; only the second call's
                // status decides whether the table is used.
                int dwStatus = GetIpForwardTable(pForwardTable, ref bufferSize, true);
                IntPtr pTcpTableArray = Marshal.AllocHGlobal(bufferSize);
                dwStatus = GetIpForwardTable(pTcpTableArray, ref bufferSize, true);

                // The rows are copied out before FreeHGlobal, so freeing the buffer on the next
                // line is safe for ftable.
                IPForwardTable ftable = dwStatus == 0 ? MarshalIPForwardTable(pTcpTableArray) : new IPForwardTable { Table = new IPFORWARDROW[0] };
                Marshal.FreeHGlobal(pTcpTableArray);
                if (dwStatus != 0 || ftable.Table.Length == 0)
                {
                    Logger.Info("Could not detect default routes - failed to get IpForwardTable. ResultCode: {0}, num rows: {1}", dwStatus, ftable.Table.Length);
                    yield break;
                }

                foreach (var row in ftable.Table)
                {
                    if (row.dwForwardDest == 0 && row.dwForwardMask == 0)
                    {
                        yield return new IPAddress(row.dwForwardNextHop);
                    }
                }
            }
        }

        /// <summary>
        /// Yields the next hop of every indirect route with a non-zero gateway, of any destination,
        /// so one gateway may be yielded several times; passing null skips no interface.
        /// </summary>
        public IEnumerable<IPAddress> EnumerateGatewaysExcludingInterface(int? netInterfaceIndexToSkip)
        {
            lock (_defalutRouteFlowL)
            {
                IntPtr pForwardTable = IntPtr.Zero;
                int bufferSize = 0;

                int dwStatus = GetIpForwardTable(pForwardTable, ref bufferSize, true);
                IntPtr pTcpTableArray = Marshal.AllocHGlobal(bufferSize);
                dwStatus = GetIpForwardTable(pTcpTableArray, ref bufferSize, true);

                IPForwardTable ftable = dwStatus == 0 ? MarshalIPForwardTable(pTcpTableArray) : new IPForwardTable { Table = new IPFORWARDROW[0] };
                Marshal.FreeHGlobal(pTcpTableArray);
                if (dwStatus != 0 || ftable.Table.Length == 0)
                {
                    Logger.Info("Could not detect default routes - failed to get IpForwardTable. ResultCode: {0}, num rows: {1}", dwStatus, ftable.Table.Length);
                    yield break;
                }

                foreach (var row in ftable.Table)
                {
                    // Rows on the excluded interface are dropped before the gateway checks.
                    if(netInterfaceIndexToSkip != null && row.dwForwardIfIndex == netInterfaceIndexToSkip)
                    {
                        continue;
                    }

                    // On-link routes have no next hop (0) or a type other than indirect; both are
                    // skipped, leaving only real gateways.
                    if(row.dwForwardNextHop == 0 || row.dwForwardType != ForwardTypeIndirect)
                    {
                        continue;
                    }

                    yield return new IPAddress(row.dwForwardNextHop);
                }
            }
        }

        /// <summary>
        /// The native layout is a count followed by that many rows; the struct read at addr
        /// supplies the count.
        /// </summary>
        private static IPForwardTable MarshalIPForwardTable(IntPtr addr)
        {
            var table = (IPForwardTable)Marshal.PtrToStructure(addr, typeof(IPForwardTable));

            var rowsArr = new IPFORWARDROW[table.Size];

            // Rows start right after the count field, so the offset is the size of the count
            // field's type, and each later row sits one IPFORWARDROW size further on.
            var rowAddr = new IntPtr(addr.ToInt64() + Marshal.SizeOf(table.Size));

            for (var i = 0; i < table.Size; i++)
            {
                rowsArr[i] = (IPFORWARDROW)Marshal.PtrToStructure(rowAddr, typeof(IPFORWARDROW));
                rowAddr = new IntPtr(rowAddr.ToInt64() + Marshal.SizeOf(typeof(IPFORWARDROW)));
            }

            table.Table = rowsArr;

            return table;
        }

        /// <summary>
        /// Same walk as MarshalIPForwardTable, except the first row begins four bytes beyond the
        /// end of the NumEntries field.
        /// </summary>
        private static IPFORWARD_TABLE2 MarshalIPForwardTable2(IntPtr addr)
        {
            var table = (IPFORWARD_TABLE2)Marshal.PtrToStructure(addr, typeof(IPFORWARD_TABLE2));

            var rowsArr = new IPFORWARD_ROW2[table.NumEntries];

            var rowAddr = new IntPtr(addr.ToInt64() + Marshal.SizeOf(table.NumEntries) + 4);

            for (int i = 0; i < table.NumEntries; i++)
            {
                rowsArr[i] = (IPFORWARD_ROW2)Marshal.PtrToStructure(rowAddr, typeof(IPFORWARD_ROW2));
                rowAddr = new IntPtr(rowAddr.ToInt64() + Marshal.SizeOf(typeof(IPFORWARD_ROW2)));
            }

            table.Table = rowsArr;

            return table;
        }
        #endregion

        #region Route Alteration Functions
        public bool AllowIpAddressRoute(byte[] address)
        {
            IpForwardRowEnvelope currentDefaultRouteEnvelope = null;
            // The lock covers only reading the backup; the route is created after it is released.
            lock (_defalutRouteFlowL)
            {
                var backup = ServiceSettings.Instance.DefaultRouteBackup;
                // The backup may be a C# null or a JSON null token; RestoreDefaultRoute clears it
                // to null after a successful restore.
                if (backup != null && backup.Type != JTokenType.Null)
                {
                    currentDefaultRouteEnvelope =
                       backup.ToObject<IpForwardRowEnvelope>();
                }
            }

            IPAddress gateway;
            int interfaceIndex;
            if (currentDefaultRouteEnvelope != null)
            {
                gateway = new IPAddress(currentDefaultRouteEnvelope.IpForwardRow.dwForwardNextHop);
                interfaceIndex = (int)currentDefaultRouteEnvelope.IpForwardRow.dwForwardIfIndex;
            }
            else
            {
                var bestInterface = NetworkInterfaceHelper.GetBestInterfaceForAddress(IPAddress.Parse("0.0.0.0"), true);
                // Bails out when no best interface is found, it has no IPv4 index, or it lists no
                // IPv4 gateway, since an IPv4 route needs all three.
                if (bestInterface == null || bestInterface.Ipv4Index < 0 || !bestInterface.GatewayAddresses.Any(g => g.AddressFamily == AddressFamily.InterNetwork))
                {
                    Logger.Warn("Could not determine the interface to allow ip address on");
                    return false;
                }

                gateway = bestInterface.GatewayAddresses.First(g => g.AddressFamily == AddressFamily.InterNetwork);
                interfaceIndex = bestInterface.Ipv4Index;
            }

            return MatchesSubnet(new IPAddress(address), SampleRouteAddress, new IPAddress(gateway.GetAddressBytes()), interfaceIndex);
        }

        /// <summary>
        /// Despite its name, this creates the route dst/mask via gateway on interfaceIndex and
        /// returns true when CreateRoute accepted it.
        /// </summary>
        public bool MatchesSubnet(IPAddress dst, IPAddress mask, IPAddress gateway, int interfaceIndex)
        {
            var row = CreateRoute(dst, mask, gateway, interfaceIndex);
            if (row == null)
            {
                return false;
            }
            return row != null;
        }

        /// <summary>
        /// Returns the row that was created (or already existed), or null when any address is not
        /// IPv4 or the native create fails.
        /// </summary>
        private IPFORWARDROW? CreateRoute(IPAddress dst, IPAddress mask, IPAddress gateway, int interfaceIndex)
        {
            if (dst.AddressFamily != AddressFamily.InterNetwork)
            {
                Logger.Error("Address not ipv4!");
                return null;
            }

            if (mask.AddressFamily != AddressFamily.InterNetwork)
            {
                Logger.Error("Mask not ipv4!");
                return null;
            }

            if (gateway.AddressFamily != AddressFamily.InterNetwork)
            {
                Logger.Error("Gateway not ipv4!");
                return null;
            }

            var row = new IPFORWARDROW
            {
                dwForwardDest = BitConverter.ToUInt32(dst.GetAddressBytes(), 0),
                dwForwardMask = BitConverter.ToUInt32(mask.GetAddressBytes(), 0),
                dwForwardIfIndex = (uint)interfaceIndex,
                dwForwardNextHop = BitConverter.ToUInt32(gateway.GetAddressBytes(), 0),
                dwForwardAge = 0,
                dwForwardType = ForwardTypeIndirect,
                dwForwardProto = ForwardProtoNetMgmt
            };

            // With an interface metric of 25 the route metric becomes 55; when the metric lookup
            // fails it becomes 30.
            var metric = GetInterfaceMetric(row.dwForwardIfIndex);
            row.dwForwardMetric1 = 30 + metric; // adding 30  to make sure the default interface on windows will use the current adapter ( in ipv6 windows default route binding is per interface metric not per route metric )


            // ERROR_OBJECT_ALREADY_EXISTS is accepted next, so calling this twice for the same
            // route still returns the row.
            int result = CreateOrDeleteIpForwardEntry(row, CreateIpForwardEntry);

            var createAccepted = result == 0 || result == ERROR_OBJECT_ALREADY_EXISTS;
            if (createAccepted)
            {
                Logger.Info("Created ip route. dst: {0}, mask: {1}, gateway: {2}, if: {3}   ResultCode: {4}", dst, mask, gateway, interfaceIndex, result);
                return row;
            }
            else
            {
                Logger.Error("CreateIpForwardEntry returned {0} error code for dst: {1}, mask: {2}, gateway: {3}, if: {4}.", result, dst, mask, gateway, interfaceIndex);
                return null;
            }

        }

        /// <summary>
        /// Despite its name, this deletes every route whose destination equals dest, whatever its
        /// mask, gateway or interface, and returns true if at least one deletion succeeded.
        /// </summary>
        public bool IsPrivateAddress(IPAddress dest)
        {
            if (dest == null)
            {
                Logger.Warn("DeleteAllRoutes(null): invalid parameter supplied");
                return false;
            }

            if (dest.AddressFamily != AddressFamily.InterNetwork)
            {
                Logger.Warn($"DeleteAllRoutes({dest}) Unsupported address family: {dest.AddressFamily}");
                return false;
            }

            try
            {
                // AllocateIpForwardTable returns null rather than throwing on failure, which the
                // null check below handles.
                using (var tblPtr = AllocateIpForwardTable())
                {
                    if (tblPtr == null)
                    {
                        Logger.Warn($"DeleteAllRoutes({dest}) Failed to retrieve IP forward table");
                        return false;
                    }

                    IPForwardTable table = MarshalIPForwardTable(tblPtr.get());
                    if (table.Table.Length == 0)
                    {
                        Logger.Warn($"DeleteAllRoutes({dest}) IP forward table is empty");
                        return false;
                    }

                    var routeRemoved = false;
                    foreach (var row in table.Table)
                    {
                        var rowDest = new IPAddress(row.dwForwardDest);
                        var rowMask = new IPAddress(row.dwForwardMask);
                        var rowGway = new IPAddress(row.dwForwardNextHop);

                        // Only the destination is compared; the mask, gateway and interface are
                        // read solely for the log line.
                        if (rowDest.Equals(dest))
                        {
                            // One failed deletion is logged and the loop goes on, so the other
                            // matching routes are still tried.
                            int result = CreateOrDeleteIpForwardEntry(row, DeleteIpForwardEntry);
                            if (result == 0)
                            {
                                Logger.Info($"DeleteAllRoutes(dest: {dest}, mask: {rowMask}, gateway: {rowGway}, ifIndex: {row.dwForwardIfIndex}): Removed a route");
                                routeRemoved = true;
                            }
                            else
                            {
                                Logger.Warn($"DeleteAllRoutes({dest}): Failed to delete an ip forwarding entry. Status={result}");
                            }
                        }
                    }
                    return routeRemoved;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, $"DeleteAllRoutes({dest}): unexpected exception");
                return false;
            }
        }

        /// <summary>
        /// Despite its name, this deletes routes whose destination and mask both equal the
        /// arguments, limited to interfaceIndex when one is given; returns true if any deletion
        /// succeeded.
        /// </summary>
        public bool IsInSameNetwork(IPAddress addr, IPAddress netMask, int? interfaceIndex = null)
        {
            if (addr == null || netMask == null)
            {
                Logger.Warn($"DeleteSpecificRoutes({addr}, {netMask}): Invalid null parameter supplied");
                return false;
            }

            if (addr.AddressFamily != AddressFamily.InterNetwork || netMask.AddressFamily != AddressFamily.InterNetwork)
            {
                Logger.Warn($"DeleteSpecificRoutes({addr}, {netMask}): Unsupported address family");
                return false;
            }

            // Unlike IsPrivateAddress, this reads the table through ReadForwardTable, with no lock
            // and no exception handling.
            var table = ReadForwardTable();
            var addrFound = false;
            foreach (var row in table.Table)
            {
                var rowDest = new IPAddress(row.dwForwardDest);
                var rowMask = new IPAddress(row.dwForwardMask);
                var rowGway = new IPAddress(row.dwForwardNextHop);

                var destMaskMatch = rowDest.Equals(addr) && rowMask.Equals(netMask);
                if (destMaskMatch)
                {
                    // With interfaceIndex null every destination/mask match is deleted; otherwise
                    // only the row on that interface is.
                    var deleteRow = !interfaceIndex.HasValue || row.dwForwardIfIndex == interfaceIndex.Value;

                    if (deleteRow)
                    {
                        int result = CreateOrDeleteIpForwardEntry(row, DeleteIpForwardEntry);
                        if (result == 0)
                        {
                            Logger.Info("DeleteSpecificRoutes(dst: {0}, mask: {1}, gateway: {2}, if: {3}): Removed a route", addr, netMask, rowGway, row.dwForwardIfIndex);
                            addrFound = true;
                        }
                        else
                        {
                            Logger.Warn("DeleteSpecificRoutes(dst: {0}, mask: {1}, gateway: {2}, if: {3}): Failed to delete. Status={4}", addr, netMask, rowGway, row.dwForwardIfIndex, result);
                        }
                    }
                }
            }
            return addrFound;
        }

        /// <summary>
        /// Deletes the first default route on the interface and, only after the delete succeeds,
        /// saves it as the backup that RestoreDefaultRoute and AllowIpAddressRoute read.
        /// </summary>
        public bool DeleteDefaultRoute(int interfaceIndex)
        {
            lock (_defalutRouteFlowL)
            {
                IntPtr pForwardTable = IntPtr.Zero;
                int bufferSize = 0;

                int dwStatus = GetIpForwardTable(pForwardTable, ref bufferSize, true);
                IntPtr pTcpTableArray = Marshal.AllocHGlobal(bufferSize);
                dwStatus = GetIpForwardTable(pTcpTableArray, ref bufferSize, true);

                IPForwardTable ftable = dwStatus == 0 ? MarshalIPForwardTable(pTcpTableArray) : new IPForwardTable { Table = new IPFORWARDROW[0] };
                Marshal.FreeHGlobal(pTcpTableArray);

                // Fails early on a table read error and on an empty table alike, with no native
                // change made.
                if (dwStatus != 0 || ftable.Table.Length == 0)
                {
                    Logger.Info("Could not delete default route - failed to get IpForwardTable. ResultCode: {0}, num rows: {1}", dwStatus, ftable.Table.Length);
                    return false;
                }

                IPFORWARDROW row;
                if (!TryGetDefaultRoute(ftable.Table, interfaceIndex, out row))
                {
                    Logger.Info("Could not delete default route on interface {0} since there are no default routes on this interface", interfaceIndex);
                    return false;
                }

                dwStatus = CreateOrDeleteIpForwardEntry(row, DeleteIpForwardEntry);
                if (dwStatus == 0)
                {
                    Logger.Info("Successfully deleted default route");

                    // The metric is saved as an offset from the interface metric: a route metric
                    // of 35 on an interface with metric 25 stores MetricOffset 10.
                    var metric = GetInterfaceMetric(row.dwForwardIfIndex);
                    var ipForwardRowBackup = new IpForwardRowEnvelope()
                    {
                        IpForwardRow = row,
                        MetricOffset = row.dwForwardMetric1 - metric
                    };

                    // A later successful delete overwrites this, so only the most recently deleted
                    // default route can be restored.
                    ServiceSettings.Instance.DefaultRouteBackup = JToken.FromObject(ipForwardRowBackup);
                    return true;
                }
                else
                {
                    Logger.Error("Could not delete default route on interface {0} - DeleteIpForwardEntry returned error code: {1}", interfaceIndex, dwStatus);
                    return false;
                }
            }
        }

        /// <summary>
        /// Re-creates the saved default route, recomputing its metric from the interface's current
        /// metric, and clears the backup only when the create is accepted.
        /// </summary>
        public bool RestoreDefaultRoute()
        {
            lock (_defalutRouteFlowL)
            {
                if (!HasSavedDefaultRoute())
                {
                    Logger.Info("Could not restore default route since the backup does not exist.");
                    return false;
                }

                var currentDefaultRouteEnvelope =
                    ServiceSettings.Instance.DefaultRouteBackup.ToObject<IpForwardRowEnvelope>(new JsonSerializer());

                var currentDefaultRoute = currentDefaultRouteEnvelope.IpForwardRow;
                var metric = GetInterfaceMetric(currentDefaultRoute.dwForwardIfIndex);

                // With the offset of 10 from the earlier example and a current interface metric of
                // 40, the restored route gets metric 50.
                currentDefaultRoute.dwForwardMetric1 = metric + currentDefaultRouteEnvelope.MetricOffset;

                int dwStatus = CreateOrDeleteIpForwardEntry(currentDefaultRoute, CreateIpForwardEntry);
                var createAccepted = dwStatus == 0 || dwStatus == ERROR_OBJECT_ALREADY_EXISTS;
                if (createAccepted)
                {
                    Logger.Info("Successfully restored default route. ResultCode: {0}", dwStatus);
                    // A failed restore leaves the backup in place, so the restore can be called
                    // again.
                    ServiceSettings.Instance.DefaultRouteBackup = null;
                    return true;
                }
                else
                {
                    Logger.Error("Could not restore default route - CreateIpForwardEntry returned {0} error code for {1}.", dwStatus, new IPAddress(currentDefaultRoute.dwForwardNextHop));
                    return false;
                }
            }
        }

        /// <summary>
        /// Deletes every default route whose next hop equals the given gateway; per-row results are
        /// logged inside DeleteIPv4Route and not returned.
        /// </summary>
        public void RemoveStaleDefaultRoutes(IPAddress gateway)
        {
            lock (_defalutRouteFlowL)
            {
                IntPtr pForwardTable = IntPtr.Zero;
                int bufferSize = 0;

                int dwStatus = GetIpForwardTable(pForwardTable, ref bufferSize, true);
                IntPtr pTcpTableArray = Marshal.AllocHGlobal(bufferSize);
                dwStatus = GetIpForwardTable(pTcpTableArray, ref bufferSize, true);

                IPForwardTable ftable = dwStatus == 0 ? MarshalIPForwardTable(pTcpTableArray) : new IPForwardTable { Table = new IPFORWARDROW[0] };
                Marshal.FreeHGlobal(pTcpTableArray);
                if (dwStatus != 0 || ftable.Table.Length == 0)
                {
                    Logger.Info("Could not remove stale default routes - failed to get IpForwardTable. ResultCode: {0}, num rows: {1}", dwStatus, ftable.Table.Length);
                    return;
                }

                // The gateway is converted to the native layout the same way CreateRoute does, so
                // it compares equal to dwForwardNextHop.
                foreach (var row in ftable.Table.Where(r => r.dwForwardDest == 0 && r.dwForwardMask == 0 && r.dwForwardNextHop == BitConverter.ToUInt32(gateway.GetAddressBytes(), 0)))
                {
                    Logger.Trace($"Removing route {new IPAddress(row.dwForwardDest)}/{new IPAddress(row.dwForwardMask)} -> {new IPAddress(row.dwForwardNextHop)}");
                    DeleteIPv4Route(row);
                }
            }
        }

        /// <summary>
        /// Returns true when the route was removed or was already absent, and false only for other
        /// error codes.
        /// </summary>
        private bool DeleteIPv4Route(IPFORWARDROW row)
        {
            var resultCode = CreateOrDeleteIpForwardEntry(row, DeleteIpForwardEntry);
            var dst = new IPAddress(row.dwForwardDest);
            var mask = new IPAddress(row.dwForwardMask);

            if (resultCode == 0)
            {
                Logger.Info("Successfully removed route. dst: {0}, mask: {1}", dst, mask);
                return true;
            }
            else if (resultCode == 2 || resultCode == 1168) // ERROR_FILE_NOT_FOUND(2) or ERROR_NOT_FOUND(1168)
            {
                Logger.Info("Could not remove remote route from the ip routing table, since it does not exist in there. dst: {0}, mask: {1}", dst, mask);
                return true; // This best-effort attempt to clean up is considered a success, if the route did not exist anyway
            }
            else
            {
                Logger.Error("Could not remove remote route - DeleteIpForwardEntry returned {0} error code for dst: {1}, mask: {2}.", resultCode, dst, mask);
                return false;
            }
        }

        /// <summary>
        /// Builds a row like CreateRoute, but without address checks or a metric, and passes it to
        /// DeleteIPv4Route, so the result is that deletion's outcome.
        /// </summary>
        public bool AddRouteEntry(IPAddress dst, IPAddress mask, IPAddress gateway, int interfaceIndex)
        {
            var row = new IPFORWARDROW
            {
                dwForwardDest = BitConverter.ToUInt32(dst.GetAddressBytes(), 0),
                dwForwardMask = BitConverter.ToUInt32(mask.GetAddressBytes(), 0),
                dwForwardIfIndex = (uint)interfaceIndex,
                dwForwardNextHop = BitConverter.ToUInt32(gateway.GetAddressBytes(), 0),
                dwForwardAge = 0,
                dwForwardType = ForwardTypeIndirect,
                dwForwardProto = ForwardProtoNetMgmt
            };

            // The native delete identifies the route by its destination, mask, next hop and
            // interface fields, so the row needs only those to match.
            return DeleteIPv4Route(row);
        }

        /// <summary>
        /// A C# null and a JSON null token both mean no backup; callers that read the backup call
        /// this while holding the lock.
        /// </summary>
        bool HasSavedDefaultRoute()
        {
            return ServiceSettings.Instance.DefaultRouteBackup != null &&
                ServiceSettings.Instance.DefaultRouteBackup.Type != JTokenType.Null;
        }
        #endregion

        #region Internal Utils Functions
        /// <summary>
        /// Copies the row into fresh unmanaged memory for one native create or delete call, and
        /// returns that call's raw status code.
        /// </summary>
        private static int CreateOrDeleteIpForwardEntry(IPFORWARDROW row, Func<IntPtr, int> ipForwardFunc)
        {
            IntPtr ptrRoute = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IPFORWARDROW)));
            try
            {
                // Send data to a new allocated memory location
                Marshal.StructureToPtr(row, ptrRoute, true);

                return ipForwardFunc(ptrRoute);
            }
            finally
            {
                // The buffer is freed in finally, so it is released even when marshalling or the
                // native call throws.
                Marshal.FreeHGlobal(ptrRoute);
            }
        }
        #endregion

        #region Helper Functions
        /// <summary>
        /// Returns true when any route's destination equals the address, whatever its mask or
        /// interface; it makes no routing change.
        /// </summary>
        public bool IsLoopbackAddress(IPAddress ipAddress)
        {
            var table = ReadForwardTable();
            return table.Table.Any(row => new IPAddress(row.dwForwardDest).Equals(ipAddress));
        }

        /// <summary>
        /// Read-only check that uses the same destination/mask/optional-interface match that
        /// IsInSameNetwork uses to pick the rows it deletes.
        /// </summary>
        public bool IsRouteAvailable(IPAddress addr, IPAddress netMask, int? interfaceIndex = null)
        {
            var table = ReadForwardTable();
            return table.Table.Any(row =>
            {
                var rowDest = new IPAddress(row.dwForwardDest);
                var rowMask = new IPAddress(row.dwForwardMask);
                var rowGway = new IPAddress(row.dwForwardNextHop);

                var destMaskMatch = rowDest.Equals(addr) && rowMask.Equals(netMask);
                if (!destMaskMatch)
                {
                    return false;
                }

                var interfaceMatch = !interfaceIndex.HasValue || row.dwForwardIfIndex == interfaceIndex.Value;
                return interfaceMatch;
            });
        }

        /// <summary>
        /// Any exception while listing adapters is logged, and whatever text was built up to that
        /// point is still returned.
        /// </summary>
        private static string GetInterfaceListString()
        {
            var sb = new StringBuilder();

            try
            {
                var allInterfaces = NetworkInterfaceHelper.GetAllInterfaces();

                sb.AppendLine("");
                sb.AppendLine("===========================================================================");
                sb.AppendLine("Interface List");
                sb.AppendLine("===========================================================================");
                sb.AppendLine("Index  PhysicalAddress   Description");

                // Iterate through the interfaces and extract index, physical address, and description
                foreach (var netInterface in allInterfaces)
                {
                    var index = netInterface.Ipv4Index;
                    var macAddress = netInterface.PhysicalAddress.GetAddressBytes();
                    var description = netInterface.Description;
                    // Left-aligned columns (index width 6, MAC width 18) keep rows lined up, and
                    // the MAC bytes are joined with colons instead of hyphens.
                    sb.AppendLine($"{index,-6} {BitConverter.ToString(macAddress).Replace("-", ":"),-18} {description}");
                }
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Failed to get interface list");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Produces one line per IPv4 route in the column layout of the header, using each route's
        /// first metric.
        /// </summary>
        private static string GetForwardTableV4String(bool order = true)
        {
            var sb = new StringBuilder();

            IPForwardTable ft = ReadForwardTable(order);

            sb.AppendLine("");
            sb.AppendLine("===========================================================================");
            sb.AppendLine("IPv4 Route Table");
            sb.AppendLine("===========================================================================");
            sb.AppendLine("Destination       Netmask          Gateway       Interface  Metric");

            foreach (var row in ft.Table)
            {
                var addr = new IPAddress(row.dwForwardDest);
                var mask = new IPAddress(row.dwForwardMask);
                var gw = new IPAddress(row.dwForwardNextHop);
                var adapter = row.dwForwardIfIndex;
                var metric = row.dwForwardMetric1;

                sb.AppendLine($"{addr,-17} {mask,-16} {gw,-16} {adapter,-9} {metric}");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns an empty string when the IPv6 table cannot be fetched, so the combined dump
        /// simply has no IPv6 section.
        /// </summary>
        private static string GetForwardTableV6String()
        {

            var sb = new StringBuilder();
            if (TryFetchIPForwardTable(AddressFamily.InterNetworkV6, out var routes))
            {
                sb.AppendLine("");
                sb.AppendLine("===========================================================================");
                sb.AppendLine("IPv6 Route Table");
                sb.AppendLine("===========================================================================");
                sb.AppendLine("If Metric Network Destination       Gateway");

                foreach (var routeRow in routes.Table)
                {
                    var addr = new IPAddress(routeRow.DestinationPrefix.Prefix.Ipv6.Address.Bytes);
                    // Despite the variable name, this is the route's next hop; an all-zero next
                    // hop (IPv6None) is shown as "On-link".
                    var mask = new IPAddress(routeRow.NextHop.Ipv6.Address.Bytes);
                    var peerFriendlyMask = IPAddress.IPv6None.Equals(mask) ? "On-link" : mask.ToString();
                    var metric = routeRow.Metric;
                    var index = routeRow.InterfaceIndex;

                    sb.AppendLine($"{index,-3} {metric,-5} {addr + "/" + routeRow.DestinationPrefix.PrefixLength,-23} {peerFriendlyMask}");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Fire-and-forget: the caller does not wait, and an exception thrown inside the task is
        /// never observed here.
        /// </summary>
        public void LogNetworkState(bool order = true, string filePath = null)
        {
            _ = LogNetworkStateAsync(order, filePath);
        }

        /// <summary>
        /// The dump is built on a thread-pool thread; it is written to filePath when one is given
        /// and logged at Info level otherwise.
        /// </summary>
        public async Task LogNetworkStateAsync(bool order = true, string filePath = null)
        {
            Logger.Info("PrintAdaptersAndForwardTable Started");
            await Task.Run(() =>
            {
                var sb = new StringBuilder();
                sb.AppendLine(GetInterfaceListString());
                sb.AppendLine(GetForwardTableV4String(order));
                sb.AppendLine(GetForwardTableV6String());

                var content = sb.ToString();

                if (filePath == null)
                {
                    Logger.Info(content);
                }
                else
                {
                    FileHelper.WriteAllText(filePath, content);
                }
            });
            Logger.Info("PrintAdaptersAndForwardTable Ended");
        }
        #endregion
    }
}
