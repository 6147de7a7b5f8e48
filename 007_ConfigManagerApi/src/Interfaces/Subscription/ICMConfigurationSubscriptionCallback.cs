/*
 * COM callback invoked once per notification with the configuration GUID and the event-type GUID,
 * both passed by reference as inputs.
 */
using System;
using System.Runtime.InteropServices;

namespace ConfigManagerApi.Interfaces.Subscription
{
    [ComImport]
    [ComVisible(true)]
    [Guid("434D696E-7466-5375-6243-616C6C626B00")] // "CMINFT SubCallb"
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICMConfigurationSubscriptionCallback
    {
        void onConfigurationNotification(
            [In] ref Guid configId,
            [In] ref Guid eventType
        );
    }
}
