/*
 * Routes LogMessage through the overridable TryLogMessage and turns a false result into a
 * COMException. The base TryLogMessage always returns false, so a subclass must override it to log
 * anything.
 */
using System.Runtime.InteropServices;

namespace LoggingBase;

public class LoggerBase : LogSinkBase
{
    public void LogMessage([In][MarshalAs(UnmanagedType.U4)] LogSeverity severity, [In][MarshalAs(UnmanagedType.LPWStr)] string message)
    {
        if (!TryLogMessage(severity, message))
        {
            throw new COMException($"Failed to log message {message} with {severity} severity.", 1168);
        }
    }

    protected virtual bool TryLogMessage(LogSeverity severity, string message)
    {
        return false;
    }
}
