/*
 * COM interface that native code calls on the consumer with each event, passing the event as an
 * IUnknown-based interface pointer.
 */
using ConfigManagerApi.Interfaces.Subscription;
using System;
using System.Runtime.InteropServices;

namespace ConfigManagerApi.Interfaces.Consumer
{
    [ComImport]
    [ComVisible(true)]
    [Guid("434D696E-7466-4576-656E-747300000000")] // "CMINFT Events"
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICMEvents
    {
        void onEvent(
        [In, MarshalAs(UnmanagedType.Interface)] Library.ICMEvent eventObject
        );
    }
}
