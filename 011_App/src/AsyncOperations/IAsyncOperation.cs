/*
 * Declares an IUnknown-based COM interface with a fixed GUID. All five operations share one
 * signature: a JSON parameter string marshalled as a wide string, an optional status callback
 * interface, and an optional by-reference handle.
 */
using System;
using System.Runtime.InteropServices;
using IStatusCallback = CompletionCallbacks.ICompletionCallback;

namespace AsyncOperations;

/// <summary>
/// Because the interface derives from IUnknown, its vtable slots follow declaration order, so
/// reordering or inserting methods breaks compatibility with existing implementations.
/// </summary>
[ComImport]
[Guid("94D85B64-7FCC-4A15-9E32-FA51CEB2012C")]
[ComVisible(true)]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IAsyncOperation
{
    /// <summary>
    /// The handle is in/out, so the callee can overwrite a value passed in.
    /// </summary>
    void Start(
        [In, MarshalAs(UnmanagedType.LPWStr)] string paramsJson,
        [In, Optional, MarshalAs(UnmanagedType.Interface)] IStatusCallback statusCallback,
        [In, Out, Optional] ref IntPtr operationHandle);

    void Query(
        [In, MarshalAs(UnmanagedType.LPWStr)] string paramsJson,
        [In, Optional, MarshalAs(UnmanagedType.Interface)] IStatusCallback statusCallback,
        [In, Out, Optional] ref IntPtr operationHandle);

    void Pause(
        [In, MarshalAs(UnmanagedType.LPWStr)] string paramsJson,
        [In, Optional, MarshalAs(UnmanagedType.Interface)] IStatusCallback statusCallback,
        [In, Out, Optional] ref IntPtr operationHandle);

    void Stop(
        [In, MarshalAs(UnmanagedType.LPWStr)] string paramsJson,
        [In, Optional, MarshalAs(UnmanagedType.Interface)] IStatusCallback statusCallback,
        [In, Out, Optional] ref IntPtr operationHandle);

    void Resume(
        [In, MarshalAs(UnmanagedType.LPWStr)] string paramsJson,
        [In, Optional, MarshalAs(UnmanagedType.Interface)] IStatusCallback statusCallback,
        [In, Out, Optional] ref IntPtr operationHandle);
}
