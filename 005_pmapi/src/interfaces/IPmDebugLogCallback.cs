using System;
using System.Runtime.InteropServices;
using pm.api.constants;

namespace pm.api.interfaces
{
    /// <summary>
    /// Defines a callback interface for receiving debug log messages from a PM Library.
    /// </summary>
    /// <remarks>Implement this interface to capture and handle debug log output with associated severity
    /// levels. The logMessage method is called by the COM library to deliver log messages, allowing callers to process
    /// and display or record diagnostic information according to their needs. This mechanism is specifically for debug
    /// logging and is not intended for production log management or advanced logging features such as filtering or
    /// persistence.</remarks>
    [
        ComImport,
        ComVisible(true),
        Guid("504D6569-6E74-6644-6562-756743623801"),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown)
    ]
    public interface IPmDebugLogCallback
    {
        /// <summary>
        /// Logs a message with the specified severity level.
        /// </summary>
        /// <param name="messageSeverity">The severity level of the message to be logged. Determines the importance or type of the message.</param>
        /// <param name="message">The text of the message to log. Cannot be null or empty.</param>
        void logMessage(
            [In, MarshalAs(UnmanagedType.U4)] LogSeverity messageSeverity,
            [In, MarshalAs(UnmanagedType.LPWStr)] string message);
    }
}
