/*
 * Single-method IUnknown COM interface that takes an ANSI request string plus a raw buffer pointer
 * and its length as a 4-byte integer.
 */
using System;
using System.Runtime.InteropServices;

namespace LegacyComInterop
{
	[ComImport]
	[ComVisible(true)]
	[Guid("9BC6747A-9268-499A-8DB5-0EF49E4A70D3")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface ILegacyComStringSink
	{
		void SubmitRequest([MarshalAs(UnmanagedType.LPStr)] string request, IntPtr buffer, [MarshalAs(UnmanagedType.I4)] int length);
	}
}
