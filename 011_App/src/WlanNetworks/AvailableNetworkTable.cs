/*
 * Wraps a list of NetworkRow entries read from a native network-list block: a NetworkListHeader
 * whose Oo1wzPO4noR field gives the row count, followed at its Table field by that many contiguous
 * rows of NetworkRowNative size. Each NetworkRow receives only the address of its row, and lookups
 * go by index or IP address.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;

namespace WlanNetworks;

[DefaultMember("Item")]
public class AvailableNetworkTable
{
    private readonly List<NetworkRow> rows;

    public AvailableNetworkTable()
    {
        rows = new List<NetworkRow>();
    }

    public AvailableNetworkTable(nint pointer)
    {
        rows = new List<NetworkRow>();
        NetworkListHeader header =
            Marshal.PtrToStructure<NetworkListHeader>(pointer);
        rows.Clear();
        if (header.Oo1wzPO4noR > 0u)
        {
            int rowSize = Marshal.SizeOf(typeof(NetworkRowNative));
            nint tableOffset = Marshal.OffsetOf(typeof(NetworkListHeader), "Table");
            nint tablePointer = new IntPtr(pointer.ToInt64() + tableOffset.ToInt64());
            for (uint index = 0u; index < header.Oo1wzPO4noR; index++)
            {
                // With Table at offset 8 and 40-byte rows, row 2 starts at pointer + 8 + 80.
                NetworkRow item = new NetworkRow(new IntPtr(tablePointer.ToInt64() + (index * rowSize)));
                Console.WriteLine("address: " + item.Address);
                rows.Add(item);
            }
        }
    }

    public int GetCount()
    {
        return rows.Count;
    }

    public NetworkRow GetRow(int index)
    {
        return rows[index];
    }

    public NetworkRow FindByAddress(IPAddress address)
    {
        return rows.Find(row => row is { Address: not null } && row.Address.Equals(address));
    }
}
