/*
 * Exposes a named log sink to COM callers: messages pass through the inherited LogMessage into
 * TryLogMessage, which hands them to MessageLogged subscribers. CopyNameToBuffer writes the
 * consumer name into memory the caller owns. With no subscriber, logging fails and the base class
 * raises a COMException.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using LoggingBase;

namespace ComLogging;

[ClassInterface(ClassInterfaceType.None)]
public class ComMessageLogger : LoggerBase, ILogMessageSource
{
    readonly string _consumerName;
    public delegate void LogMessageHandler(LogSeverity severity, string message);

    /// <summary>
    /// Rejects null and empty names, so the encoded name always has at least two bytes.
    /// </summary>
    public ComMessageLogger(string consumerName)
    {
        _consumerName = string.Empty;
        if (string.IsNullOrEmpty(consumerName))
        {
            throw new ArgumentNullException(nameof (consumerName));
        }

        _consumerName = consumerName;
    }

    public void CopyNameToBuffer([In] nint data, [In][Out][MarshalAs(UnmanagedType.U8)] ref ulong size)
    {
        byte[] encodedReply = System.Text.Encoding.Unicode.GetBytes(_consumerName);
        // Size is checked before the pointer, so a caller can pass a null buffer with size 0 to
        // learn the byte count. For "abc" size becomes 6 and the call throws. No terminator is
        // written.
        if (size < (ulong)encodedReply.Length)
        {
            size = (ulong)encodedReply.Length;
            throw new COMException($"Buffer too small. Required: {encodedReply.Length}", 122);
        }

        if (data == IntPtr.Zero)
        {
            throw new COMException("buffer is NULL", 87);
        }

        var destination = data;
        foreach (var b in encodedReply)
        {
            Marshal.WriteByte(destination, b);
            destination += 1;
        }

        size = (ulong)encodedReply.Length;
    }

    public event LogMessageHandler MessageLogged;

    protected override bool TryLogMessage(LogSeverity severity, string message)
    {
        if (MessageLogged == null) return false;

        MessageLogged(severity, message);
        return true;
    }
}
