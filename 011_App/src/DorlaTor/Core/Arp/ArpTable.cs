using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using NativeIpHelper;
using NetworkAdapterModels;
using NativeIpHelper;

namespace DorlaTor.Core.Arp
{
    /// <summary>
    /// The system's neighbour (ARP) table of both address families, read again on each Refresh.
    /// </summary>
    public class ArpTable
    {
        private List<AdapterInfo> rows = new List<AdapterInfo>();

        public void Refresh()
        {
            var table = new List<AdapterInfo>();
            if (NativeIpHelperMethods.GetIpNetTable2(AddressFamily.Unspecified, out var pointer) == 0)
            {
                try
                {
                    // MIB_IPNET_TABLE2: the row count, then the rows from offset 8 (their alignment).
                    int count = Marshal.ReadInt32(pointer);
                    int rowSize = Marshal.SizeOf<NativeNetworkAddressInfo>();
                    for (int i = 0; i < count; i++)
                    {
                        table.Add(new AdapterInfo(pointer + 8 + i * rowSize));
                    }
                }
                finally
                {
                    NativeIpHelperMethods.FreeMibTable(pointer);
                }
            }
            rows = table;
        }

        /// <summary>
        /// The MAC address the table holds for the address; null when it holds none.
        /// </summary>
        public byte[] FindPhysicalAddressByIPAddress(IPAddress address)
        {
            return rows.FirstOrDefault(row => row.GetAddress().Equals(address))?.GetPhysicalAddress();
        }
    }
}
