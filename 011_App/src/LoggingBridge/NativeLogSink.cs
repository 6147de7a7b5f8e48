/*
 * Receives log messages through a native-facing entry point and writes them to NLog at a level
 * mapped from the incoming severity. Log2 delegates to TryLog and turns a false result into a
 * COMException, so the native caller gets an error code. Subclasses can override TryLog to change
 * what is accepted.
 */
using System;
using System.Runtime.InteropServices;
using NLog;

namespace LoggingBridge
{
    public class NativeLogSink : cZYpH9gTMNnD6AN0bWmC.NativeLogSinkBase
    {
        private readonly ILogger logger;

        public NativeLogSink()
        {
            logger = LogManager.GetCurrentClassLogger();
        }

        /// <summary>
        /// The severity is marshaled as a 4-byte unsigned integer and the message as a UTF-16
        /// string pointer.
        /// </summary>
        public void Log2([In][MarshalAs(UnmanagedType.U4)] hucXvZgxFxs2dtuIyjkj.LogSeverity severity, [In][MarshalAs(UnmanagedType.LPWStr)] string message)
        {
            if (!TryLog(severity, message))
            {
                throw new COMException($"Failed to log message {message} with {severity} severity.", xvRYHWgmJjc785474jy8.ComErrorCodes.ImTgx1q3J4v());
            }
        }

        protected virtual bool TryLog(hucXvZgxFxs2dtuIyjkj.LogSeverity severity, string message)
        {
            // Numeric severities outside the enum and null or empty messages are rejected; either
            // one makes Log2 throw.
            if (!Enum.IsDefined(typeof(hucXvZgxFxs2dtuIyjkj.LogSeverity), severity) || string.IsNullOrEmpty(message))
            {
                return false;
            }
            // A null logger still counts as success, so nothing is written and no exception is
            // raised.
            logger?.Log(ToLogLevel(severity), message);
            return true;
        }

        private LogLevel ToLogLevel(hucXvZgxFxs2dtuIyjkj.LogSeverity severity)
        {
            if (severity == hucXvZgxFxs2dtuIyjkj.LogSeverity.Trace)
            {
                return LogLevel.Trace;
            }
            if (severity == hucXvZgxFxs2dtuIyjkj.LogSeverity.Info)
            {
                return LogLevel.Info;
            }
            if (severity == hucXvZgxFxs2dtuIyjkj.LogSeverity.Warning)
            {
                return LogLevel.Warn;
            }
            if (severity == hucXvZgxFxs2dtuIyjkj.LogSeverity.Error)
            {
                return LogLevel.Error;
            }
            // Any other defined severity falls back to Debug.
            return LogLevel.Debug;
        }
    }
}
