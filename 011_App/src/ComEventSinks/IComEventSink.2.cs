/*
 * Maps an IUnknown-based COM interface to connect with a JSON parameter string and a notification
 * sink, then disconnect. Both calls accept an optional completion callback, and Connect also takes
 * an optional in/out operation handle.
 */
using System;
using System.Runtime.InteropServices;
using StatusCallback = CompletionCallbacks.ICompletionCallback;

namespace ComEventSinks;

[ComImport]
[Guid("15952F3C-45B9-4C98-A639-C2EF01D51CAD")]
[ComVisible(true)]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IComEventSink
{
    void Connect([In] [MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [In] [MarshalAs(UnmanagedType.Interface)] NotificationSink notificationSink, [In] [Optional] [MarshalAs(UnmanagedType.Interface)] StatusCallback statusCallback, [In] [Out] [Optional] ref IntPtr operationHandle);

    void Disconnect([In] [Optional] [MarshalAs(UnmanagedType.Interface)] StatusCallback statusCallback);
}
