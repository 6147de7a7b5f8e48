/*
 * Declares an IUnknown-based COM interface with a fixed GUID that extends
 * FireflyEvents.INativeRouteTable with adapter registration and handle release.
 */
using System.Runtime.InteropServices;
using EventHandling;

namespace ComInterop
{
    [ComImport]
    [ComVisible(true)]
    [Guid("650EF2A2-E8C5-41B8-9296-2577C4AFEA45")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IComCallback : FireflyEvents.INativeRouteTable
    {
        void RegisterAdapter([In][MarshalAs(UnmanagedType.Interface)] EventHandlerBase adapter);
        void ReleaseHandles();
    }
}
