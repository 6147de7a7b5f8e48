using System;
using System.Collections.Generic;
using System.Net;

namespace Interop.AddressTables
{
    public class NetworkTable
    {
        private readonly List<d3DCGtrWBsxq15WNWiSb.IpTableRow> rows;

        public NetworkTable()
        {
            rows = new List<d3DCGtrWBsxq15WNWiSb.IpTableRow>();
        }

        /// <summary>
        /// The pointer must address a header followed by its rows and stay valid while this runs.
        /// </summary>
        public NetworkTable(IntPtr tablePointer)
        {
            rows = new List<d3DCGtrWBsxq15WNWiSb.IpTableRow>();
            var header = System.Runtime.InteropServices.Marshal.PtrToStructure<zGpmt7rAGjIqfWq4688v.IpTableHeader>(tablePointer);
            rows.Clear();

            if (header.sdMrAv2xPgS > 0)
            {
                // The stride is the marshalled size of IpNetRow and must equal the native row
                // size, or later rows are read from wrong offsets.
                var rowSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(EP883irA2YfpHieVngsR.IpNetRow));
                // The field is looked up by name, so renaming Table in the header fails at run
                // time.
                var tableOffset = System.Runtime.InteropServices.Marshal.OffsetOf(typeof(zGpmt7rAGjIqfWq4688v.IpTableHeader), "Table");
                var tableStart = new IntPtr(tablePointer.ToInt64() + tableOffset.ToInt64());

                for (uint i = 0; i < header.sdMrAv2xPgS; i++)
                {
                    var row = new d3DCGtrWBsxq15WNWiSb.IpTableRow(new IntPtr(tableStart.ToInt64() + (i * rowSize)));
                    Console.WriteLine("address: " + row.Address.ToString());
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

        public d3DCGtrWBsxq15WNWiSb.IpTableRow this[int index]
        {
            get
            {
                return rows[index];
            }
        }

        public d3DCGtrWBsxq15WNWiSb.IpTableRow FindByAddress(IPAddress address)
        {
            // Returns null when no row matches; rows with a null address are skipped.
            return rows.Find(row => row != null && row.Address != null && row.Address.Equals(address));
        }
    }
}
