/*
 * Declares P/Invoke entry points into Iphlpapi.dll for reading neighbor/ARP tables, resolving a
 * single neighbor entry and sending an ARP request.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;

namespace NativeIpHelper;

internal static class NativeIpHelperMethods
{
	/// <summary>
	/// Releases a table returned through the out pointer of GetIpNetTable2; each successful call
	/// needs one matching free.
	/// </summary>
	[DllImport("Iphlpapi.dll", EntryPoint = "FreeMibTable", ExactSpelling = true, SetLastError = true)]
	[SecurityCritical]
	internal static extern void FreeMibTable(nint memory);

	[DllImport("Iphlpapi.dll", EntryPoint = "GetIpNetTable2", ExactSpelling = true)]
	[SecurityCritical]
	[return: MarshalAs(UnmanagedType.U4)]
	internal static extern uint GetIpNetTable2([In] AddressFamily family, out nint table);

	[DllImport("Iphlpapi.dll", EntryPoint = "GetIpNetTable", ExactSpelling = true)]
	[SecurityCritical]
	[return: MarshalAs(UnmanagedType.U4)]
	internal static extern uint GetIpNetTable([In] nint ipNetTable, [In][Out][MarshalAs(UnmanagedType.U4)] ref int size, [In] bool order);

	[DllImport("Iphlpapi.dll", EntryPoint = "ResolveIpNetEntry2", ExactSpelling = true)]
	internal static extern int ResolveIpNetEntry2([In][Out] ref NativeIpHelper.NativeNetworkAddressInfo row, nint sourceAddress);

	[DllImport("Iphlpapi.dll", EntryPoint = "SendARP", ExactSpelling = true)]
	private static extern int SendARPNative([MarshalAs(UnmanagedType.U4)][In] uint destinationIp, [MarshalAs(UnmanagedType.U4)][In] uint sourceIp, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)][Out][In] byte[] macAddress, [MarshalAs(UnmanagedType.U4)][Out][In] ref uint physicalAddressLength);

	/// <summary>
	/// Plain pass-through. The ref on macAddress adds nothing because the native call fills the
	/// array's contents and never replaces the array.
	/// </summary>
	internal static int SendARP(uint destinationIp, uint sourceIp, ref byte[] macAddress, ref uint physicalAddressLength)
	{
		return SendARPNative(destinationIp, sourceIp, macAddress, ref physicalAddressLength);
	}
}
