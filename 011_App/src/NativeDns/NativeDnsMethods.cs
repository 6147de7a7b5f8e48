using System;
using System.Runtime.InteropServices;

namespace NativeDns;

/// <summary>
/// dnsapi.dll: parses a DNS message into a record list, frees it, compares names.
/// </summary>
public static class NativeDnsMethods
{
    /// <summary>
    /// The fixed header of a DNS_RECORD; the type-specific data follows it in memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DNS_RECORDW
    {
        public IntPtr pNext;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pName;
        public ushort wType;
        public ushort wDataLength;
        public uint Flags;
        public uint dwTtl;
        public uint dwReserved;
    }

    [DllImport("dnsapi.dll", EntryPoint = "DnsExtractRecordsFromMessage_W")]
    public static extern int ExtractRecordsFromMessage(IntPtr pDnsBuffer, ushort wMessageLength, out IntPtr ppRecord);

    [DllImport("dnsapi.dll", EntryPoint = "DnsRecordListFree")]
    public static extern void FreeRecordList(IntPtr pRecordList, int freeType);

    [DllImport("dnsapi.dll", EntryPoint = "DnsNameCompare_W", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DnsNameCompare(string pName1, string pName2);
}
