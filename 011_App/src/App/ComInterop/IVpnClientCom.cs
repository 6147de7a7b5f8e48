/*
 * Declares a COM interface, reached through IUnknown under a fixed GUID, by which a client issues
 * VPN operations. All five operations share one shape: a UTF-16 JSON parameter string, an optional
 * completion callback and an optional in/out handle.
 */
using System;
using System.Runtime.InteropServices;
using IStatusCallback = CompletionCallbacks.ICompletionCallback;
using App.ComCallbacks;

namespace App.ComInterop
{
    /// <summary>
    /// With ComImport and an IUnknown-based layout, the method order fixes the vtable slots, so
    /// reordering or inserting methods breaks binary compatibility with the COM side.
    /// </summary>
    [ComImport]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("6C69DF80-9C9F-4208-87F3-ECDFC6946B25")]
    public interface IVpnClientCom
    {
        /// <summary>
        /// The handle is passed by reference in both directions, so the callee can read a handle
        /// supplied by the caller and write one back.
        /// </summary>
        void Start(
            [In] [MarshalAs(UnmanagedType.LPWStr)] string paramsJson,
            [In] [Optional] [MarshalAs(UnmanagedType.Interface)] IStatusCallback statusCallback,
            [In] [Out] [Optional] ref nint operationHandle);

        void Resume(
            [In] [MarshalAs(UnmanagedType.LPWStr)] string paramsJson,
            [In] [Optional] [MarshalAs(UnmanagedType.Interface)] IStatusCallback statusCallback,
            [In] [Out] [Optional] ref nint operationHandle);

        void Pause(
            [In] [MarshalAs(UnmanagedType.LPWStr)] string paramsJson,
            [In] [Optional] [MarshalAs(UnmanagedType.Interface)] IStatusCallback statusCallback,
            [In] [Out] [Optional] ref nint operationHandle);

        void stop(
            [In] [MarshalAs(UnmanagedType.LPWStr)] string paramsJson,
            [In] [Optional] [MarshalAs(UnmanagedType.Interface)] IStatusCallback statusCallback,
            [In] [Out] [Optional] ref nint operationHandle);

        void QueryStatus(
            [In] [MarshalAs(UnmanagedType.LPWStr)] string paramsJson,
            [In] [Optional] [MarshalAs(UnmanagedType.Interface)] IStatusCallback statusCallback,
            [In] [Out] [Optional] ref nint operationHandle);
    }
}
