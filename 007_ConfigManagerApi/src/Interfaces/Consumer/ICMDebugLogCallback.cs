/*
 * COM callback that receives debug log lines. The severity is marshalled as an unsigned 32-bit
 * value and the message as a null-terminated UTF-16 string.
 */
using ConfigManagerApi.Internal.Constants;
using System;
using System.Runtime.InteropServices;

namespace ConfigManagerApi.Interfaces.Consumer
{
    [ComImport]
    [ComVisible(true)]
    [Guid("434D696E-7466-4465-6275-674362000000")] // "CMinftDebugCb"
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICMDebugLogCallback
    {
        void logMessage(
            [In, MarshalAs(UnmanagedType.U4)] DebugLogSeverity messageSeverity,
            [In, MarshalAs(UnmanagedType.LPWStr)] string message
        );
    }
}
