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

    /// <summary>DNS_A_DATA: the IPv4 address, in network byte order.</summary>
    public struct DNS_A_DATA
    {
        public uint IpAddress;
    }

    /// <summary>DNS_AAAA_DATA: the 16 bytes of the IPv6 address.</summary>
    public struct DNS_AAAA_DATA
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] Ip6Address;
    }

    /// <summary>DNS_PTR_DATAW: the host name the record points to (DNS_CNAME_DATAW has the same layout).</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DNS_PTR_DATAW
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pNameHost;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DNS_CNAME_DATAW
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pNameHost;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DNS_SOA_DATAW
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pNamePrimaryServer;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pNameAdministrator;
        public uint dwSerialNo;
        public uint dwRefresh;
        public uint dwRetry;
        public uint dwExpire;
        public uint dwDefaultTtl;
    }

    [DllImport("dnsapi.dll", EntryPoint = "DnsExtractRecordsFromMessage_W")]
    public static extern int ExtractRecordsFromMessage(IntPtr pDnsBuffer, ushort wMessageLength, out IntPtr ppRecord);

    [DllImport("dnsapi.dll", EntryPoint = "DnsRecordListFree")]
    public static extern void FreeRecordList(IntPtr pRecordList, int freeType);

    [DllImport("dnsapi.dll", EntryPoint = "DnsNameCompare_W", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DnsNameCompare(string pName1, string pName2);
}
