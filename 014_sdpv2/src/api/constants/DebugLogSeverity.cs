using System;

namespace sdpv2.api.constants
{
    /// <summary>
    /// Represents the severity levels for debug log messages.
    /// </summary>
    [Flags]
    public enum DebugLogSeverity : uint
    {
        /// <summary>
        /// Enables tracing.
        /// </summary>
        Trace = 0x00000000,

        /// <summary>
        /// Enables informational messages.
        /// </summary>
        Info = 0x00000001,

        /// <summary>
        /// Enables warning messages.
        /// </summary>
        Warning = 0x00000002,

        /// <summary>
        /// Enables error messages.
        /// </summary>
        Error = 0x00000004
    }
}
