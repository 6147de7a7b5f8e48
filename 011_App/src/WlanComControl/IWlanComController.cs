/*
 * Maps an IUnknown-based COM interface that connects with JSON parameters and a notification sink,
 * disconnects, queries into a caller-supplied buffer, and scans. Connect and Scan take optional
 * completion callbacks and optional in/out operation handles.
 */
using System;
using System.Runtime.InteropServices;
using StatusCallback = CompletionCallbacks.ICompletionCallback;

namespace WlanComControl;

[ComImport]
[Guid("CE0DE604-FC37-4A1A-8FB0-2B6358ADDD89")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComVisible(true)]
public interface IWlanComController
{
    void Connect([In] [MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [In] [MarshalAs(UnmanagedType.Interface)] NotificationSink notificationSink, [In] [Optional] [MarshalAs(UnmanagedType.Interface)] StatusCallback statusCallback, [In] [Out] [Optional] ref IntPtr operationHandle);

    void Disconnect([In] [Optional] [MarshalAs(UnmanagedType.Interface)] StatusCallback statusCallback);

    /// <summary>
    /// The caller owns buffer and gives its capacity in bufferSize; bytesWritten is passed in and
    /// read back out.
    /// </summary>
    void Query([In] [MarshalAs(UnmanagedType.LPWStr)] string query, [In] IntPtr buffer, [In] uint bufferSize, [In] [Out] ref uint bytesWritten);

    void Scan([In] [MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [In] [Optional] [MarshalAs(UnmanagedType.Interface)] StatusCallback statusCallback, [In] [Out] [Optional] ref IntPtr operationHandle);
}
