namespace pm.api.constants
{
    /// <summary>
    /// Specifies the severity levels for log messages.
    /// </summary>
    /// <remarks>Use the LogSeverity enumeration to indicate the importance or type of a log message.
    /// Higher values represent more severe conditions. This helps with filtering, prioritizing, and managing log output
    /// in logging frameworks or diagnostic systems. For example, use Trace for detailed diagnostic information, and
    /// Error for serious issues that require immediate attention.</remarks>
    public enum LogSeverity : uint
    {
        /// <summary>
        /// Specifies detailed tracing information for diagnostic purposes. 
        /// </summary>
        Trace = 0,

        /// <summary>
        /// Specifies informational messages that reflect normal application flow.
        /// </summary>
        Info = 1,

        /// <summary>
        /// Specifies warning messages that indicate potential issues or unexpected situations.
        /// </summary>
        Warning = 2,

        /// <summary>
        /// Specifies error messages that indicate significant problems requiring attention. 
        /// </summary>
        Error = 4
    }
}
