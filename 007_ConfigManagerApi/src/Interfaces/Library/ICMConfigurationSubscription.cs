/*
 * COM interface that registers a callback for a configuration and a subscription type, both
 * identified by GUID, and returns a 64-bit subscription ID. That ID is the only argument
 * unsubscribeFromConfiguration takes.
 */
using ConfigManagerApi.Interfaces.Subscription;
using System;
using System.Runtime.InteropServices;

namespace ConfigManagerApi.Interfaces.Library
{
    [ComImport]
    [ComVisible(true)]
    [Guid("434D696E-7466-5375-6273-637270000000")] // "CMINFT Subscr"
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICMConfigurationSubscription
    {
        void subscribeToConfiguration(
        [In] ref Guid configId,
        [In] ref Guid subscriptionType,
        [In, MarshalAs(UnmanagedType.Interface)] ICMConfigurationSubscriptionCallback callback,
        [Out, MarshalAs(UnmanagedType.U8)] out ulong subscriptionId
        );

        void unsubscribeFromConfiguration(
            [In, MarshalAs(UnmanagedType.U8)] ulong subscriptionId
        );
    }
}
