/*
 * Overlays an IPv4 and an IPv6 socket address on the same 28 bytes.
 */
using System.Runtime.InteropServices;

namespace NativeRouting;

[StructLayout(LayoutKind.Explicit, Size = 28)]
internal struct ViewUnion
{
	[FieldOffset(0)]
	public SockAddrIn ConfigView;

	[FieldOffset(0)]
	public SockAddrIn6 StatusView;
}
