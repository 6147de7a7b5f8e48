/*
 * Declares a COM callback taking a category string, a raw interface pointer and an integer status.
 */
using System;
using System.Runtime.InteropServices;

namespace ComInterop
{
	[Guid("9BC6747A-9268-499A-8DB5-0EF49E4A70D3")]
	[ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[ComVisible(true)]
	public interface INativeRequestSink
	{
		void WriteString([MarshalAs(UnmanagedType.LPStr)] [In] string Category, [In] IntPtr pInterface, [MarshalAs(UnmanagedType.I4)] [In] int Status);
	}
}
