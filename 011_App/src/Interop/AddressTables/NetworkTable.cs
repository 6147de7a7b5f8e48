using System;
using System.Collections.Generic;
using System.Net;

namespace Interop.AddressTables
{
    public class NetworkTable
    {
        private readonly List<NetworkAdapterModels.AdapterInfo> rows;

        public NetworkTable()
        {
            rows = new List<NetworkAdapterModels.AdapterInfo>();
        }

        /// <summary>
        /// The pointer must address a header followed by its rows and stay valid while this runs.
        /// </summary>
        public NetworkTable(IntPtr tablePointer)
        {
            rows = new List<NetworkAdapterModels.AdapterInfo>();
            var header = System.Runtime.InteropServices.Marshal.PtrToStructure<InterfaceTable.AddressList>(tablePointer);
            rows.Clear();

            if (header.Count > 0)
            {
                // The stride is the marshalled size of NativeNetworkAddressInfo and must equal the
                // native row size, or later rows are read from wrong offsets.
                var rowSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(NativeIpHelper.NativeNetworkAddressInfo));
                // The field is looked up by name, so renaming Entries in the header fails at run
                // time.
                var tableOffset = System.Runtime.InteropServices.Marshal.OffsetOf(typeof(InterfaceTable.AddressList), "Entries");
                var tableStart = new IntPtr(tablePointer.ToInt64() + tableOffset.ToInt64());

                for (uint i = 0; i < header.Count; i++)
                {
                    var row = new NetworkAdapterModels.AdapterInfo(new IntPtr(tableStart.ToInt64() + (i * rowSize)));
                    Console.WriteLine("address: " + row.GetAddress().ToString());
                    rows.Add(row);
                }
            }
        }

        public int Count
        {
            get
            {
                return rows.Count;
            }
        }

        public NetworkAdapterModels.AdapterInfo this[int index]
        {
            get
            {
                return rows[index];
            }
        }

        public NetworkAdapterModels.AdapterInfo FindByAddress(IPAddress address)
        {
            // Returns null when no row matches; rows with a null address are skipped.
            return rows.Find(row => row != null && row.GetAddress() != null && row.GetAddress().Equals(address));
        }
    }
}
