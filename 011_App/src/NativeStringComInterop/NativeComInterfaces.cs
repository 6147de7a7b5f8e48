/*
 * Declares two IUnknown-based COM interfaces imported from native code: one receives a string
 * marshalled as a UTF-8 pointer, the other registers a managed event handler object and later
 * releases handles.
 */
using System.Runtime.InteropServices;
using EventHandling;

namespace NativeStringComInterop
{
    [ComImport]
    [ComVisible(true)]
    [Guid("A1B2C3D4-E5F6-4A5B-9C8D-7E6F5A4B3C2D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INativeStringSink
    {
        void SetUtf8Value([In] [MarshalAs(UnmanagedType.LPUTF8Str)] string value);
    }
}

namespace FireflyEvents
{
    [ComImport]
    [ComVisible(true)]
    [Guid("8968874E-E463-46A5-A124-03202140B4BA")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INativeRouteTable
    {
        void RegisterAdapter([In] [MarshalAs(UnmanagedType.Interface)] EventHandlerBase handler);

        void ReleaseHandles();
    }
}
