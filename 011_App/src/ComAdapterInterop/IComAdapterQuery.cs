/*
 * IUnknown-based COM interface whose vtable slots follow declaration order; the name goes out as a
 * null-terminated ANSI string.
 */
using System;
using System.Runtime.InteropServices;

namespace ComAdapterInterop
{
	[ComImport]
	[ComVisible(true)]
	[Guid("483D2999-CFBB-4444-B5AA-0FB61EB9F23F")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IComAdapterQuery
	{
		void QueryAdapter([MarshalAs(UnmanagedType.LPStr)] string name, IntPtr input, [In] [Out] ref IntPtr result);

		void ReleaseHandle(IntPtr handle);
	}
}
