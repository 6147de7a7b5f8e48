/*
 * Overlays IPv4 and IPv6 socket addresses at offset zero as a union; 28 bytes is the size of the
 * larger IPv6 form.
 */
using System.Runtime.InteropServices;
using SockAddrIn4 = NativeRouting.NativeNetworkInterop.SockAddrIn;
using SockAddrIn6 = NativeRouting.NativeNetworkInterop.SockAddrIn6;

namespace NativeRouting
{
	[StructLayout(LayoutKind.Explicit, Size = 28)]
	internal struct SockAddrInet
	{
		[FieldOffset(0)]
		public SockAddrIn4 Ipv4Address;

		[FieldOffset(0)]
		public SockAddrIn6 Ipv6Address;
	}
}
