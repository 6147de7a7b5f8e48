/*
 * Wraps neighbor and ARP functions from Iphlpapi.dll. Only SendArp has a managed wrapper; the
 * other imports are called directly. The table functions return unmanaged memory: GetIpNetTable
 * fills a caller-sized buffer, while GetIpNetTable2 allocates its own table, which must go back to
 * FreeMibTable.
 */
namespace NativeIpHelper
{
	using System;
	using System.Runtime.InteropServices;

	internal static class IpHelperNative
	{

		#region Methods

		/// <summary>
		/// The ref on macAddress is not forwarded; the array itself is passed and copied in and
		/// out. macAddressLength gives the buffer size on entry and receives the bytes written.
		/// Zero means success.
		/// </summary>
		internal static int SendArp(uint destinationIp, uint sourceIp, ref byte[] macAddress, ref uint macAddressLength)
		{
			return SendArpNative(destinationIp, sourceIp, macAddress, ref macAddressLength);
		}

		[System.Runtime.InteropServices.DllImportAttribute("Iphlpapi.dll", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall, ExactSpelling=true, EntryPoint="SendARP")]
		private static extern int SendArpNative(
			[System.Runtime.InteropServices.InAttribute()]
			[System.Runtime.InteropServices.MarshalAsAttribute(UnmanagedType.U4)] uint destinationIp,
			[System.Runtime.InteropServices.InAttribute()]
			[System.Runtime.InteropServices.MarshalAsAttribute(UnmanagedType.U4)] uint sourceIp,
			[System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.OutAttribute()] [System.Runtime.InteropServices.MarshalAsAttribute(UnmanagedType.LPArray, SizeParamIndex = 3)] byte[] macAddress,
			[System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.OutAttribute()] [System.Runtime.InteropServices.MarshalAsAttribute(UnmanagedType.U4)] ref uint macAddressLength);

		/// <summary>
		/// The caller fills the row's target address and interface. On success native code writes
		/// the resolved entry back into the same struct. sourceAddress may be IntPtr.Zero.
		/// </summary>
		[System.Runtime.InteropServices.DllImportAttribute("Iphlpapi.dll", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall, ExactSpelling=true, EntryPoint="ResolveIpNetEntry2")]
		internal static extern int ResolveIpNetEntry2(
			[System.Runtime.InteropServices.InAttribute()]
			[System.Runtime.InteropServices.OutAttribute()]
			ref EP883irA2YfpHieVngsR.IpNetRow row,
			System.IntPtr sourceAddress);

		/// <summary>
		/// Call first with IntPtr.Zero so that size receives the byte count needed, then allocate
		/// and call again. order asks for rows sorted by address.
		/// </summary>
		[System.Runtime.InteropServices.DllImportAttribute("Iphlpapi.dll", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall, ExactSpelling=true, EntryPoint="GetIpNetTable")]
		[System.Security.SecurityCriticalAttribute()]
		[return: System.Runtime.InteropServices.MarshalAsAttribute(UnmanagedType.U4)]
		internal static extern uint GetIpNetTable(
			[System.Runtime.InteropServices.InAttribute()]
			System.IntPtr ipNetTable,
			[System.Runtime.InteropServices.InAttribute()]
			[System.Runtime.InteropServices.OutAttribute()]
			[System.Runtime.InteropServices.MarshalAsAttribute(UnmanagedType.U4)]
			ref System.Int32 size,
			[System.Runtime.InteropServices.InAttribute()]
			bool order);

		/// <summary>
		/// The system allocates the table; pass the returned pointer to FreeMibTable or the memory
		/// leaks.
		/// </summary>
		[System.Runtime.InteropServices.DllImportAttribute("Iphlpapi.dll", CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall, ExactSpelling=true, EntryPoint="GetIpNetTable2")]
		[System.Security.SecurityCriticalAttribute()]
		[return: System.Runtime.InteropServices.MarshalAsAttribute(UnmanagedType.U4)]
		internal static extern uint GetIpNetTable2(
			[System.Runtime.InteropServices.InAttribute()]
			System.Net.Sockets.AddressFamily family,
			out System.IntPtr table);

		/// <summary>
		/// SetLastError captures the Win32 error for Marshal.GetLastWin32Error, because the
		/// function returns nothing.
		/// </summary>
		[System.Runtime.InteropServices.DllImportAttribute("Iphlpapi.dll",
			CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall,
			ExactSpelling=true,
			SetLastError=true,
			EntryPoint="FreeMibTable")]
		[System.Security.SecurityCriticalAttribute()]
		internal static extern void FreeMibTable(
			System.IntPtr memory);

		#endregion
	}
}
