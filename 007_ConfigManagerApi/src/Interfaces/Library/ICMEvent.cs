/*
 * COM event object. getEventId returns the event GUID, and getEventData fills a caller buffer;
 * CMConsumer first calls it with a null buffer to learn the size.
 */
using System;
using System.Runtime.InteropServices;

namespace ConfigManagerApi.Interfaces.Library
{
    [ComImport]
    [ComVisible(true)]
    [Guid("434D696E-7466-4576-656E-740000000000")] // "CMINFT Event"
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICMEvent
    {
        void getEventId(
            [Out] out Guid eventId
        );
        void getEventData(
            [In] IntPtr buffer,
            [In, Out, MarshalAs(UnmanagedType.U8)] ref ulong bufferSize
        );
    }
}
