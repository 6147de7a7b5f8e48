/*
 * Reads and edits the Windows IPv4 routing table through iphlpapi calls. It can remove the default
 * route while saving it to service settings, add single-host routes through the saved gateway, and
 * later restore the saved route. Table reads ask for the needed size with a null buffer, allocate
 * unmanaged memory, fetch again, and ParseForwardTable copies the native rows into managed
 * IPFORWARDROW values. Row changes go through InvokeWithRow, which marshals one row into temporary
 * memory for the create or delete call. DeleteDefaultRoute stores the removed row, with its metric
 * minus the interface metric, in ServiceSettings.Instance.DefaultRouteBackup; AllowIpAddress
 * reuses that row's gateway and interface, and RestoreDefaultRoute recreates it with the current
 * interface metric and then clears the backup. Addresses are held as uint values in the same
 * layout IPAddress.Address uses, so converting either way is a plain cast.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using NLog;
using Zenrora.CrossSolution;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Service;

namespace RouteManagement
{
    /// <summary>
    /// Keeps no per-instance state: the logger, host mask and lock are static, and the saved
    /// default route lives in ServiceSettings. Separate instances therefore share the backup and
    /// the lock.
    /// </summary>
    internal class RouteManager
    {
        /// <summary>
        /// The bOrder flag asks the OS to sort the returned rows. Every caller here passes true.
        /// </summary>
        [DllImport("iphlpapi", CharSet = CharSet.Auto)]
        private static extern int GetIpForwardTable(IntPtr pIpForwardTable, ref int pdwSize, bool bOrder);

        /// <summary>
        /// Fills the rest of the row for the interface named by Family and InterfaceIndex. It
        /// returns 0 on success.
        /// </summary>
        [DllImport("Iphlpapi.dll")]
        private static extern uint GetIpInterfaceEntry(ref RouteManager.MIB_IPINTERFACE_ROW Row);

        [DllImport("iphlpapi", CharSet = CharSet.Auto)]
        private static extern int CreateIpForwardEntry(IntPtr pRoute);

        [DllImport("iphlpapi", CharSet = CharSet.Auto)]
        private static extern int DeleteIpForwardEntry(IntPtr pRoute);

        /// <summary>
        /// Returns a buffer that holds the whole forward table, or null if it could not be read.
        /// The first call passes no buffer only to learn the size, and it must report 122, the
        /// Win32 insufficient-buffer code. Any other result is logged and null is returned. The
        /// loop then allocates the reported size and calls again. It retries while the result is
        /// still 122, which happens when the table grew between calls and the size was updated, for
        /// up to maxAttempts tries. The caller owns and must dispose a non-null result.
        /// </summary>
        private static UnmanagedMemory GetIpForwardTableMemory(bool sorted = true, int maxAttempts = 5)
        {
            UnmanagedMemory unmanagedMemory = null;
            int status;
            int size = 0;
            status = RouteManager.GetIpForwardTable(IntPtr.Zero, ref size, sorted);
            if (status != 122)
            {
                RouteManager.Log.Warn(string.Format("GetIpForwardTable: Unexpected API result on first call: {0}", status));
                return unmanagedMemory;
            }
            int attempt = 0;
            for (; status == 122 && attempt < maxAttempts; attempt++)
            {
                unmanagedMemory = new UnmanagedMemory(size);
                try
                {
                    // If this call throws or returns non-zero, the finally block frees the buffer.
                    // A later pass or the final return then never sees stale memory.
                    status = RouteManager.GetIpForwardTable(unmanagedMemory.get(), ref size, sorted);
                }
                finally
                {
                    if (status != 0)
                    {
                        unmanagedMemory.Dispose();
                        unmanagedMemory = null;
                    }
                }
            }
            // Status can be non-zero here for two reasons: attempts ran out while the table kept
            // growing, or the call failed with another code. In both cases unmanagedMemory is
            // already null.
            if (status != 0)
            {
                RouteManager.Log.Warn(string.Format("GetIpForwardTable: failed after {0} attempts. Status = {1}", attempt, status));
            }
            return unmanagedMemory;
        }

        /// <summary>
        /// Adds a /32 route for the given address through the pre-VPN gateway, so traffic to that
        /// one host keeps working after the default route has been deleted. The address must be 4
        /// bytes long, because CreateRoute refuses anything that is not IPv4. Returns false when no
        /// gateway can be found or the route cannot be created.
        /// </summary>
        public bool AllowIpAddress(byte[] address)
        {
            IpForwardRowEnvelope backup = null;
            IPAddress gateway;
            int interfaceIndex;
            object syncRoot = RouteManager.SyncRoot;
            // The lock covers only the read of the shared backup. The route creation below runs
            // outside it.
            lock (syncRoot)
            {
                JToken defaultRouteBackup = ServiceSettings.Instance.DefaultRouteBackup;
                if (defaultRouteBackup != null && defaultRouteBackup.Type != JTokenType.Null)
                {
                    backup = defaultRouteBackup.ToObject<IpForwardRowEnvelope>();
                }
            }
            // The saved row is preferred over a live lookup. Once DeleteDefaultRoute has removed
            // the default route, the live lookup may no longer find a gateway.
            if (backup != null)
            {
                // The uint next hop is widened through ulong, so an address with its top bit set
                // does not turn into a negative long.
                gateway = new IPAddress((long)((ulong)backup.IpForwardRow.dwForwardNextHop));
                interfaceIndex = (int)backup.IpForwardRow.dwForwardIfIndex;
            }
            else
            {
                System.Net.NetworkInformation.NetworkInterface bestInterfaceForAddress = NetworkInterfaceHelper.GetBestInterfaceForAddress(IPAddress.Parse("0.0.0.0"), true);
                System.Net.NetworkInformation.IPInterfaceProperties iPProperties;
                // The fallback needs an interface with IPv4 enabled and at least one IPv4 gateway;
                // only the first IPv4 gateway is used.
                if (bestInterfaceForAddress == null || (iPProperties = bestInterfaceForAddress.GetIPProperties()).GetIPv4Properties() == null || !iPProperties.GatewayAddresses.Any(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
                {
                    RouteManager.Log.Warn("Could not determine the interface to allow ip address on");
                    return false;
                }
                gateway = iPProperties.GatewayAddresses.First(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).Address;
                interfaceIndex = iPProperties.GetIPv4Properties().Index;
            }
            return this.CreateRoute(new IPAddress(address), RouteManager.HostMask, new IPAddress(gateway.GetAddressBytes()), interfaceIndex);
        }

        /// <summary>
        /// A bool form of AddForwardEntry, for callers that only need to know whether the route
        /// exists afterwards. An entry that already existed also counts as success.
        /// </summary>
        public bool CreateRoute(IPAddress destination, IPAddress mask, IPAddress gateway, int interfaceIndex)
        {
            RouteManager.IPFORWARDROW? ipforwardrow = this.AddForwardEntry(destination, mask, gateway, interfaceIndex);
            if (ipforwardrow == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// unmanagedMemory may be null when the table could not be read, and an empty table is
        /// then returned.
        /// </summary>
        public RouteManager.IPForwardTable GetForwardTable(bool sorted = true)
        {
            // A using block over a null resource is legal in C#, so the failure path needs no
            // separate branch.
            RouteManager.IPForwardTable result;
            using (UnmanagedMemory unmanagedMemory = GetIpForwardTableMemory(sorted, 5))
            {
                result = (unmanagedMemory == null) ? new RouteManager.IPForwardTable { Table = new RouteManager.IPFORWARDROW[0] } : RouteManager.ParseForwardTable(unmanagedMemory.get());
            }
            return result;
        }

        public bool HasRouteTo(IPAddress address)
        {
            RouteManager.IPForwardTable ipForwardTable = GetForwardTable(true);
            return ipForwardTable.Table.Any((RouteManager.IPFORWARDROW row) => new IPAddress((long)((ulong)row.dwForwardDest)).Equals(address));
        }

        /// <summary>
        /// Deletes every row whose destination equals the argument, whatever its mask, gateway or
        /// interface. Returns true if at least one row was deleted, even if others failed. Returns
        /// false for null, non-IPv4 input, an unreadable or empty table, no match, or any
        /// exception.
        /// </summary>
        public bool DeleteRoutesTo(IPAddress destination)
        {
            if (destination == null)
            {
                RouteManager.Log.Warn("DeleteAllRoutes(null): invalid parameter supplied");
                return false;
            }
            if (destination.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            {
                RouteManager.Log.Warn(string.Format("DeleteAllRoutes({0}) Unsupported address family: {1}", destination, destination.AddressFamily));
                return false;
            }
            bool result;
            try
            {
                using (UnmanagedMemory unmanagedMemory = GetIpForwardTableMemory(true, 5))
                {
                    if (unmanagedMemory == null)
                    {
                        RouteManager.Log.Warn(string.Format("DeleteAllRoutes({0}) Failed to retrieve IP forward table", destination));
                        result = false;
                    }
                    else
                    {
                        RouteManager.IPForwardTable value = RouteManager.ParseForwardTable(unmanagedMemory.get());
                        if (value.Table.Length == 0)
                        {
                            RouteManager.Log.Warn(string.Format("DeleteAllRoutes({0}) IP forward table is empty", destination));
                            result = false;
                        }
                        else
                        {
                            bool removedAny = false;
                            // Deleting rows during this loop is allowed, because it walks a
                            // managed copy that was parsed before the native buffer changes.
                            foreach (RouteManager.IPFORWARDROW route in value.Table)
                            {
                                if (new IPAddress((long)((ulong)route.dwForwardDest)).Equals(destination))
                                {
                                    int status = this.InvokeWithRow(route, (IntPtr ptr) => RouteManager.DeleteIpForwardEntry(ptr));
                                    if (status == 0)
                                    {
                                        RouteManager.Log.Info(string.Format("DeleteAllRoutes({0}: Removed a route", destination));
                                        removedAny = true;
                                    }
                                    else
                                    {
                                        RouteManager.Log.Warn(string.Format("DeleteAllRoutes({0}): Failed to delete an ip forwarding entry. Status={1}", destination, status));
                                    }
                                }
                            }
                            result = removedAny;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                RouteManager.Log.Error(ex, string.Format("DeleteAllRoutes({0}): unexpected exception", destination));
                result = false;
            }
            return result;
        }

        public bool DeleteRouteCommand(IPAddress destination, IPAddress mask, int? interfaceIndex = null)
        {
            ProcessExecutionDetails processExecutionDetails = default;
            ProcessExtensions.TryExecute("route", new object[]
            {
                "delete",
                destination,
                "mask",
                mask,
                (interfaceIndex != null) ? string.Format("IF {0}", interfaceIndex.Value) : string.Empty
            }, ref processExecutionDetails, null, false, true, null, true, int.MaxValue, 1, false);
            return processExecutionDetails.Success;
        }

        /// <summary>
        /// Builds a native forward row and asks the OS to add it. It returns the row on success and
        /// null on failure. All three addresses must be IPv4, because their uint form is taken from
        /// IPAddress.Address, which only works for that family. Policy, NextHopAS and metrics 2 to
        /// 5 stay zero.
        /// </summary>
        private RouteManager.IPFORWARDROW? AddForwardEntry(IPAddress destination, IPAddress mask, IPAddress gateway, int interfaceIndex)
        {
            if (destination.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            {
                RouteManager.Log.Error("Address not ipv4!");
                return null;
            }
            if (mask.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            {
                RouteManager.Log.Error("Mask not ipv4!");
                return null;
            }
            if (gateway.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            {
                RouteManager.Log.Error("Gateway not ipv4!");
                return null;
            }
            // Type 4 and protocol 3 are fixed values. DeleteRoute uses the same values when it
            // builds a row to delete.
            RouteManager.IPFORWARDROW ipforwardrow = new RouteManager.IPFORWARDROW
            {
                dwForwardDest = (uint)destination.Address,
                dwForwardMask = (uint)mask.Address,
                dwForwardIfIndex = (uint)interfaceIndex,
                dwForwardNextHop = (uint)gateway.Address,
                dwForwardAge = 0U,
                dwForwardType = 4U,
                dwForwardProto = 3U
            };
            uint interfaceMetric = RouteManager.GetInterfaceMetric(ipforwardrow.dwForwardIfIndex);
            // The route metric is the interface metric plus 30. Example: interface metric 25 gives
            // route metric 55. If the interface metric cannot be read it is 0, and the route
            // metric is 30.
            ipforwardrow.dwForwardMetric1 = 30U + interfaceMetric;
            int status = this.InvokeWithRow(ipforwardrow, (IntPtr ptr) => RouteManager.CreateIpForwardEntry(ptr));
            // 5010 is accepted as well as 0, so a call that reports an existing matching entry is
            // logged and returned like a new one.
            if (status == 0 || status == 5010)
            {
                RouteManager.Log.Info("Created ip route. dst: {0}, mask: {1}, gateway: {2}, if: {3}   ResultCode: {4}", new object[]
                {
                    destination,
                    mask,
                    gateway,
                    interfaceIndex,
                    status
                });
                return new RouteManager.IPFORWARDROW?(ipforwardrow);
            }
            RouteManager.Log.Error("CreateIpForwardEntry returned {0} error code for dst: {1}, mask: {2}, gateway: {3}, if: {4}.", new object[]
            {
                status,
                destination,
                mask,
                gateway,
                interfaceIndex
            });
            return null;
        }

        public bool DeleteDefaultRoute(int interfaceIndex)
        {
            bool result;
            object syncRoot = RouteManager.SyncRoot;
            lock (syncRoot)
            {
                IntPtr zero = IntPtr.Zero;
                int size = 0;
                // Unlike GetIpForwardTableMemory, this path makes one size probe and one fetch
                // with no retry. A table that grew between the calls gives a non-zero status, and
                // that is reported as a failure below.
                int status = RouteManager.GetIpForwardTable(zero, ref size, true);
                IntPtr buffer = Marshal.AllocHGlobal(size);
                status = RouteManager.GetIpForwardTable(buffer, ref size, true);
                RouteManager.IPForwardTable ipForwardTable = (status == 0) ? RouteManager.ParseForwardTable(buffer) : new RouteManager.IPForwardTable { Table = new RouteManager.IPFORWARDROW[0] };
                Marshal.FreeHGlobal(buffer);
                if (status != 0 || ipForwardTable.Table.Length == 0)
                {
                    RouteManager.Log.Info<int, int>("Could not delete default route - failed to get IpForwardTable. ResultCode: {0}, num rows: {1}", status, ipForwardTable.Table.Length);
                    result = false;
                }
                else
                {
                    RouteManager.IPFORWARDROW defaultRoute;
                    if (!this.TryGetDefaultRoute(ipForwardTable.Table, interfaceIndex, out defaultRoute))
                    {
                        RouteManager.Log.Info<int>("Could not delete default route on interface {0} since there are no default routes on this interface", interfaceIndex);
                        result = false;
                    }
                    else
                    {
                        status = this.InvokeWithRow(defaultRoute, (IntPtr ptr) => RouteManager.DeleteIpForwardEntry(ptr));
                        if (status == 0)
                        {
                            RouteManager.Log.Info("Successfully deleted default route");
                            // Stores the metric relative to the interface metric rather than as an
                            // absolute value. Example: route metric 35 with interface metric 25
                            // saves offset 10. On restore, a current interface metric of 40 then
                            // gives 50.
                            uint interfaceMetric = RouteManager.GetInterfaceMetric(defaultRoute.dwForwardIfIndex);
                            RouteManager.IpForwardRowEnvelope envelope = new RouteManager.IpForwardRowEnvelope
                            {
                                IpForwardRow = defaultRoute,
                                MetricOffset = defaultRoute.dwForwardMetric1 - interfaceMetric
                            };
                            ServiceSettings.Instance.DefaultRouteBackup = JToken.FromObject(envelope);
                            result = true;
                        }
                        else
                        {
                            RouteManager.Log.Error<int, int>("Could not delete default route on interface {0} - DeleteIpForwardEntry returned error code: {1}", interfaceIndex, status);
                            result = false;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Picks the first row that has both destination and mask equal to zero on the given
        /// interface. Because the table was read sorted, "first" follows the OS ordering. First
        /// throws InvalidOperationException when nothing matches, and that exception is turned into
        /// a false result.
        /// </summary>
        private bool TryGetDefaultRoute(IEnumerable<RouteManager.IPFORWARDROW> routes, int interfaceIndex, out RouteManager.IPFORWARDROW route)
        {
            try
            {
                route = routes.First((RouteManager.IPFORWARDROW r) => r.dwForwardDest == 0U && r.dwForwardMask == 0U && r.dwForwardIfIndex == (long)interfaceIndex);
                return true;
            }
            catch (InvalidOperationException)
            {
                route = default(RouteManager.IPFORWARDROW);
                return false;
            }
        }

        public IPAddress[] GetDefaultRouteGateways()
        {
            IPAddress[] result;
            object syncRoot = RouteManager.SyncRoot;
            lock (syncRoot)
            {
                IntPtr zero = IntPtr.Zero;
                int size = 0;
                int status = RouteManager.GetIpForwardTable(zero, ref size, true);
                IntPtr buffer = Marshal.AllocHGlobal(size);
                status = RouteManager.GetIpForwardTable(buffer, ref size, true);
                RouteManager.IPForwardTable ipForwardTable = (status == 0) ? RouteManager.ParseForwardTable(buffer) : new RouteManager.IPForwardTable { Table = new RouteManager.IPFORWARDROW[0] };
                Marshal.FreeHGlobal(buffer);
                if (status != 0 || ipForwardTable.Table.Length == 0)
                {
                    RouteManager.Log.Info<int, int>("Could not detect default routes - failed to get IpForwardTable. ResultCode: {0}, num rows: {1}", status, ipForwardTable.Table.Length);
                    result = new IPAddress[0];
                }
                else
                {
                    result = ipForwardTable.Table.Where((RouteManager.IPFORWARDROW r) => r.dwForwardDest == 0U && r.dwForwardMask == 0U).Select((RouteManager.IPFORWARDROW x) => new IPAddress((long)((ulong)x.dwForwardNextHop))).ToArray<IPAddress>();
                }
            }
            return result;
        }

        /// <summary>
        /// Unlike GetDefaultRouteGateways, this does not require a default destination. It takes
        /// every type-4 row with a non-zero next hop, so gateways of specific routes are included
        /// too. Distinct then removes repeats by address value.
        /// </summary>
        public IPAddress[] GetDistinctDefaultGateways()
        {
            IPAddress[] result;
            object syncRoot = RouteManager.SyncRoot;
            lock (syncRoot)
            {
                IntPtr zero = IntPtr.Zero;
                int size = 0;
                int status = RouteManager.GetIpForwardTable(zero, ref size, true);
                IntPtr buffer = Marshal.AllocHGlobal(size);
                status = RouteManager.GetIpForwardTable(buffer, ref size, true);
                RouteManager.IPForwardTable ipForwardTable = (status == 0) ? RouteManager.ParseForwardTable(buffer) : new RouteManager.IPForwardTable { Table = new RouteManager.IPFORWARDROW[0] };
                Marshal.FreeHGlobal(buffer);
                if (status != 0 || ipForwardTable.Table.Length == 0)
                {
                    RouteManager.Log.Info<int, int>("Could not detect default routes - failed to get IpForwardTable. ResultCode: {0}, num rows: {1}", status, ipForwardTable.Table.Length);
                    result = new IPAddress[0];
                }
                else
                {
                    result = ipForwardTable.Table.Where((RouteManager.IPFORWARDROW r) => r.dwForwardNextHop != 0U && r.dwForwardType == 4U).Select((RouteManager.IPFORWARDROW x) => new IPAddress((long)((ulong)x.dwForwardNextHop))).Distinct<IPAddress>().ToArray<IPAddress>();
                }
            }
            return result;
        }

        /// <summary>
        /// Recreates the saved default route and clears the backup only if creation succeeds. A
        /// failure keeps the backup so that a later call can try again. The metric is rebuilt from
        /// the interface's current metric plus the saved offset, because the interface metric may
        /// have changed while the route was gone.
        /// </summary>
        public bool RestoreDefaultRoute()
        {
            bool result;
            object syncRoot = RouteManager.SyncRoot;
            lock (syncRoot)
            {
                if (!this.HasDefaultRouteBackup())
                {
                    RouteManager.Log.Info("Could not restore default route since the backup does not exist.");
                    result = false;
                }
                else
                {
                    // The settings hold the envelope as a JToken produced by JToken.FromObject in
                    // DeleteDefaultRoute. It is deserialized back into the same envelope type.
                    RouteManager.IpForwardRowEnvelope backup = ServiceSettings.Instance.DefaultRouteBackup.ToObject<RouteManager.IpForwardRowEnvelope>(new Newtonsoft.Json.JsonSerializer());
                    RouteManager.IPFORWARDROW route = backup.IpForwardRow;
                    uint interfaceMetric = RouteManager.GetInterfaceMetric(route.dwForwardIfIndex);
                    route.dwForwardMetric1 = interfaceMetric + backup.MetricOffset;
                    int status = this.InvokeWithRow(route, (IntPtr ptr) => RouteManager.CreateIpForwardEntry(ptr));
                    if (status == 0 || status == 5010)
                    {
                        RouteManager.Log.Info<int>("Successfully restored default route. ResultCode: {0}", status);
                        ServiceSettings.Instance.DefaultRouteBackup = null;
                        result = true;
                    }
                    else
                    {
                        RouteManager.Log.Error<int, IPAddress>("Could not restore default route - CreateIpForwardEntry returned {0} error code for {1}.", status, new IPAddress((long)((ulong)route.dwForwardNextHop)));
                        result = false;
                    }
                }
            }
            return result;
        }

        public void RemoveStaleDefaultRoutes(IPAddress gateway)
        {
            object syncRoot = RouteManager.SyncRoot;
            lock (syncRoot)
            {
                IntPtr zero = IntPtr.Zero;
                int size = 0;
                int status = RouteManager.GetIpForwardTable(zero, ref size, true);
                IntPtr buffer = Marshal.AllocHGlobal(size);
                status = RouteManager.GetIpForwardTable(buffer, ref size, true);
                RouteManager.IPForwardTable ipForwardTable = (status == 0) ? RouteManager.ParseForwardTable(buffer) : new RouteManager.IPForwardTable { Table = new RouteManager.IPFORWARDROW[0] };
                Marshal.FreeHGlobal(buffer);
                if (status != 0 || ipForwardTable.Table.Length == 0)
                {
                    RouteManager.Log.Info<int, int>("Could not remove stale default routes - failed to get IpForwardTable. ResultCode: {0}, num rows: {1}", status, ipForwardTable.Table.Length);
                }
                else
                {
                    foreach (RouteManager.IPFORWARDROW route in ipForwardTable.Table.Where((RouteManager.IPFORWARDROW r) => r.dwForwardDest == 0U && r.dwForwardMask == 0U && r.dwForwardNextHop == (uint)gateway.Address))
                    {
                        RouteManager.Log.Debug(string.Format("Removing route {0}/{1} -> {2}", new IPAddress((long)((ulong)route.dwForwardDest)), new IPAddress((long)((ulong)route.dwForwardMask)), new IPAddress((long)((ulong)route.dwForwardNextHop))));
                        this.RemoveRoute(route);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes one row. A status of 2 or 1168, which the log treats as the route not being in
        /// the table, also returns true. The caller's goal of the route being absent is met either
        /// way.
        /// </summary>
        private bool RemoveRoute(RouteManager.IPFORWARDROW route)
        {
            int status = this.InvokeWithRow(route, (IntPtr ptr) => RouteManager.DeleteIpForwardEntry(ptr));
            IPAddress destination = new IPAddress((long)((ulong)route.dwForwardDest));
            IPAddress mask = new IPAddress((long)((ulong)route.dwForwardMask));
            if (status == 0)
            {
                RouteManager.Log.Info<IPAddress, IPAddress>("Successfully removed route. dst: {0}, mask: {1}", destination, mask);
                return true;
            }
            if (status == 2 || status == 1168)
            {
                RouteManager.Log.Info<IPAddress, IPAddress>("Could not remove remote route from the ip routing table, since it does not exist in there. dst: {0}, mask: {1}", destination, mask);
                return true;
            }
            RouteManager.Log.Error<int, IPAddress, IPAddress>("Could not remove remote route - DeleteIpForwardEntry returned {0} error code for dst: {1}, mask: {2}.", status, destination, mask);
            return false;
        }

        /// <summary>
        /// Builds a row with the same fixed type and protocol that AddForwardEntry uses, so a route
        /// created there can be removed here with the same arguments. The addresses must be IPv4.
        /// </summary>
        public bool DeleteRoute(IPAddress destination, IPAddress mask, IPAddress gateway, int interfaceIndex)
        {
            return this.RemoveRoute(new RouteManager.IPFORWARDROW
            {
                dwForwardDest = (uint)destination.Address,
                dwForwardMask = (uint)mask.Address,
                dwForwardIfIndex = (uint)interfaceIndex,
                dwForwardNextHop = (uint)gateway.Address,
                dwForwardAge = 0U,
                dwForwardType = 4U,
                dwForwardProto = 3U
            });
        }

        /// <summary>
        /// Returns the IPv4 metric of an interface, or 0 when the call fails or the OS major
        /// version is below 6. Callers add this value to a route offset, so a 0 makes the offset
        /// alone become the route metric.
        /// </summary>
        public static uint GetInterfaceMetric(uint interfaceIndex)
        {
            uint result = 0U;
            if (Environment.OSVersion.Version.Major >= 6)
            {
                RouteManager.MIB_IPINTERFACE_ROW row;
                row = default(RouteManager.MIB_IPINTERFACE_ROW);
                // Family 2 is AF_INET. The LUID is left at zero so that the lookup is done by
                // InterfaceIndex.
                row.Family = 2U;
                row.InterfaceLuid = 0UL;
                row.InterfaceIndex = interfaceIndex;
                RouteManager.MIB_IPINTERFACE_ROW entry = row;
                uint status = RouteManager.GetIpInterfaceEntry(ref entry);
                if (status == 0U)
                {
                    result = entry.Metric;
                }
                else
                {
                    RouteManager.Log.Warn<uint, uint>("Faied to get interface metric. Error code: {0}, interface index: {1}", status, interfaceIndex);
                }
            }
            return result;
        }

        private bool HasDefaultRouteBackup()
        {
            JToken defaultRouteBackup = ServiceSettings.Instance.DefaultRouteBackup;
            return defaultRouteBackup != null && defaultRouteBackup.Type != JTokenType.Null;
        }

        /// <summary>
        /// Copies a native table into managed memory. The layout is a uint row count followed
        /// directly by that many rows. The first PtrToStructure reads only the count; its
        /// one-element Table is replaced below. Rows start 4 bytes in and are spaced by the
        /// marshalled row size, which is 56 bytes for 14 uints. Example: a count of 3 reads rows at
        /// offsets 4, 60 and 116.
        /// </summary>
        private static RouteManager.IPForwardTable ParseForwardTable(IntPtr buffer)
        {
            RouteManager.IPForwardTable ipForwardTable = (RouteManager.IPForwardTable)Marshal.PtrToStructure(buffer, typeof(RouteManager.IPForwardTable));
            RouteManager.IPFORWARDROW[] rows = new RouteManager.IPFORWARDROW[ipForwardTable.Size];
            IntPtr rowPointer = new IntPtr(buffer.ToInt64() + (long)Marshal.SizeOf<uint>(ipForwardTable.Size));
            for (int i = 0; i < (long)((ulong)ipForwardTable.Size); i++)
            {
                rows[i] = (RouteManager.IPFORWARDROW)Marshal.PtrToStructure(rowPointer, typeof(RouteManager.IPFORWARDROW));
                rowPointer = new IntPtr(rowPointer.ToInt64() + (long)Marshal.SizeOf(typeof(RouteManager.IPFORWARDROW)));
            }
            ipForwardTable.Table = rows;
            return ipForwardTable;
        }

        /// <summary>
        /// Marshals a row into freshly allocated unmanaged memory, runs the native call on it, and
        /// frees the memory in finally even if the call throws. The pointer is valid only while the
        /// action runs, so the action must not keep it.
        /// </summary>
        private int InvokeWithRow(RouteManager.IPFORWARDROW row, Func<IntPtr, int> action)
        {
            IntPtr rowPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(RouteManager.IPFORWARDROW)));
            int result;
            try
            {
                Marshal.StructureToPtr<RouteManager.IPFORWARDROW>(row, rowPointer, true);
                result = action(rowPointer);
            }
            finally
            {
                Marshal.FreeHGlobal(rowPointer);
            }
            return result;
        }

        /// <summary>
        /// Shared by all instances and by the static helpers for warnings, failures and route
        /// changes.
        /// </summary>
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The /32 mask that AllowIpAddress uses to limit a route to a single host.
        /// </summary>
        private static readonly IPAddress HostMask = IPAddress.Parse("255.255.255.255");

        /// <summary>
        /// Serializes access to DefaultRouteBackup and to the read-then-change table sequences in
        /// the default-route methods. CreateRoute, DeleteRoutesTo, DeleteRoute and HasRouteTo do
        /// not take it.
        /// </summary>
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// The JSON shape stored in DefaultRouteBackup: the deleted row plus its metric with the
        /// interface metric subtracted.
        /// </summary>
        private class IpForwardRowEnvelope
        {
            public RouteManager.IPFORWARDROW IpForwardRow { get; set; }

            /// <summary>
            /// Route metric minus interface metric at delete time. RestoreDefaultRoute adds it back
            /// to the interface metric that is current at restore time.
            /// </summary>
            public uint MetricOffset { get; set; }
        }

        /// <summary>
        /// Mirrors the native forward-row layout field for field. The order and types must not
        /// change, because rows are marshalled sequentially to and from native memory and the
        /// stride in ParseForwardTable comes from this struct's size.
        /// </summary>
        [ComVisible(false)]
        internal struct IPFORWARDROW
        {
            /// <summary>
            /// Destination, mask and next hop hold IPv4 addresses in the same uint form as
            /// IPAddress.Address. A destination and mask of zero mark a default route.
            /// </summary>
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
        /// Size holds the native row count. Table is sized for one row only so that the struct
        /// marshals at all; ParseForwardTable replaces it with the full array.
        /// </summary>
        [ComVisible(false)]
        internal struct IPForwardTable
        {
            public uint Size;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public RouteManager.IPFORWARDROW[] Table;
        }

        /// <summary>
        /// Mirrors the native IP-interface row so GetIpInterfaceEntry can fill it. Only Family,
        /// InterfaceLuid and InterfaceIndex are set as input. The readonly fields are written only
        /// by native code, and of these this class reads only Metric. The field order and sizes
        /// must stay as they are for the marshalled layout to line up.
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

            public readonly uint SitePrefixLength;

            /// <summary>
            /// The only output field read, by GetInterfaceMetric. It is the base for every route
            /// metric computed in this class.
            /// </summary>
            public readonly uint Metric;

            public readonly uint NlMtu;

            public readonly byte Connected;

            public readonly byte SupportsWakeUpPatterns;

            public readonly byte SupportsNeighborDiscovery;

            public readonly byte SupportsRouterDiscovery;

            public readonly uint ReachableTime;

            public readonly byte TransmitOffload;

            public readonly byte ReceiveOffload;

            public readonly byte DisableDefaultRoutes;
        }
    }
}
