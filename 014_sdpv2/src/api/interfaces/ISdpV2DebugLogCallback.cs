using System.Runtime.InteropServices;
using sdpv2.api.constants;

namespace sdpv2.api.interfaces
{
    /// <summary>
    /// Interface for debug log callback.
    /// </summary>
    [ComImport]
    [Guid("53445076-3269-6E74-6610-50E3EF2F9F06")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface ISdpV2DebugLogCallback
    {
        /// <summary>
        /// Called when a log message is generated.
        /// </summary>
        /// <param name="messageSeverity">Severity of the log message.</param>
        /// <param name="message">The log message content.</param>
        void logMessage([In, MarshalAs(UnmanagedType.U4)] DebugLogSeverity messageSeverity, [In, MarshalAs(UnmanagedType.LPWStr)] string message);
    }
}
