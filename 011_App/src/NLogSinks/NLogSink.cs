using System;
using System.Runtime.InteropServices;

using ErrorCodeEncoding;
using NLog;
using NLogLevel = NLog.LogLevel;
using LogSeverity = pm.api.constants.LogSeverity;

namespace NLogSinks;

/// <summary>
/// Logger sink that forwards log messages to NLog.
/// </summary>
public class NLogSink : ILogSink
{
    private readonly global::NLog.ILogger? m_nlogLogger;

    /// <summary>
    /// Initializes a new instance of the <see cref="NLogSink"/> class.
    /// Creates an NLog logger for forwarding log messages.
    /// </summary>
    public NLogSink()
    {
        this.m_nlogLogger = LogManager.GetCurrentClassLogger();
    }

    /// <summary>
    /// COM callback to log a message.
    /// </summary>
    /// <param name="severity">The log severity level.</param>
    /// <param name="message">The log message.</param>
    public void Write([MarshalAs(UnmanagedType.U4), In] LogSeverity severity, [In, MarshalAs(UnmanagedType.LPWStr)] string message)
    {
        // A failed write is reported to the native caller as a COM error rather than being
        // dropped.
        if (!this.TryWriteLog(severity, message))
        {
            throw new COMException($"Failed to log message {message} with {severity} severity.", ErrorCodeBits.PackedCode1);
        }
    }

    /// <summary>
    /// Attempts to write a log message to the NLog logger.
    /// </summary>
    /// <param name="severity">The severity level of the log message.</param>
    /// <param name="message">The log message text.</param>
    /// <returns>True if the log message was written successfully; false if the severity value is invalid or message is null/empty.</returns>
    protected virtual bool TryWriteLog(LogSeverity severity, string message)
    {
        // Values outside the LogSeverity enum and null or empty messages are refused, so Write
        // throws for them.
        if (!Enum.IsDefined(typeof(LogSeverity), severity) || string.IsNullOrEmpty(message))
        {
            return false;
        }

        // With no logger the message is silently skipped but still counts as written.
        this.m_nlogLogger?.Log(this.GetNLogLevel(severity), message);

        return true;
    }

    /// <summary>
    /// Any defined severity without its own case, if there is one, falls back to Debug.
    /// </summary>
    private NLogLevel GetNLogLevel(LogSeverity severity) => severity switch
    {
        LogSeverity.Trace => NLogLevel.Trace,
        LogSeverity.Info => NLogLevel.Info,
        LogSeverity.Warning => NLogLevel.Warn,
        LogSeverity.Error => NLogLevel.Error,
        _ => NLogLevel.Debug
    };
}
