/*
 * COM interface, derived from IUnknown and identified by its GUID, whose first method takes an
 * ANSI string and updates a pointer passed by reference; the second takes a pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace Interop.ComInterfaces
{
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("483D2999-CFBB-4444-B5AA-0FB61EB9F23F")]
    [ComVisible(true)]
    public interface INativeNetworkApi
    {
        void QueryBuffer([MarshalAs(UnmanagedType.LPStr)] string p0, IntPtr p1, [In] [Out] ref IntPtr p2);
        void ReleaseBuffer(IntPtr p0);
    }
}
