/*
 * Maps an IUnknown-based COM interface whose five operations share one shape: a UTF-16 JSON
 * parameter string, an optional completion callback, and an optional in/out operation handle. For
 * an IUnknown interface, member order here is the native vtable order, so reordering or inserting
 * methods calls the wrong native slot.
 */
using System;
using System.Runtime.InteropServices;
using StatusCallback = CompletionCallbacks.ICompletionCallback;

namespace ComOperations;

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("6C69DF80-9C9F-4208-87F3-ECDFC6946B25")]
[ComVisible(true)]
public interface IOperationController
{
    void Connect([In] [MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [In] [Optional] [MarshalAs(UnmanagedType.Interface)] StatusCallback statusCallback, [In] [Out] [Optional] ref IntPtr operationHandle);

    void Disconnect([In] [MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [In] [Optional] [MarshalAs(UnmanagedType.Interface)] StatusCallback statusCallback, [In] [Out] [Optional] ref IntPtr operationHandle);

    void Refresh([In] [MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [In] [Optional] [MarshalAs(UnmanagedType.Interface)] StatusCallback statusCallback, [In] [Out] [Optional] ref IntPtr operationHandle);

    /// <summary>
    /// The lowercase name has no effect on the native call; only this method's position in the
    /// interface counts.
    /// </summary>
    void stop([In] [MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [In] [Optional] [MarshalAs(UnmanagedType.Interface)] StatusCallback statusCallback, [In] [Out] [Optional] ref IntPtr operationHandle);

    void Reconnect([In] [MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [In] [Optional] [MarshalAs(UnmanagedType.Interface)] StatusCallback statusCallback, [In] [Out] [Optional] ref IntPtr operationHandle);
}
