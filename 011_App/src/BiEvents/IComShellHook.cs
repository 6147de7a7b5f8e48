/*
 * COM-imported, IUnknown-only interface extending INativeRouteTable. Shell events arrive with an
 * INativeStringSink marshalled as a COM interface.
 */
using System.Runtime.InteropServices;
using FireflyEvents;
using NativeStringComInterop;

namespace BiEvents;

[ComImport]
[ComVisible(true)]
[Guid("B2C3D4E5-F6A7-5B6C-8D9E-0F1A2B3C4D5E")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IComShellHook : INativeRouteTable
{
    void OnShellEvent([In] [MarshalAs(UnmanagedType.Interface)] INativeStringSink sink);

    void ReleaseHandles();
}
