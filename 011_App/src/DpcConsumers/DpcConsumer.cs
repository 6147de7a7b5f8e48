/*
 * Named COM consumer that writes its name into a buffer the caller supplies and passes each
 * incoming log write on to subscribers of MessageReceived. As a DpcEventSink, it also receives DPC
 * events through the inherited ReceiveEvent.
 */
using System;
using System.Runtime.InteropServices;

using NLogSinks;
using NLog;
using DpcEventSinks;
using SdpMessageCodes;
using LogSeverity = pm.api.constants.LogSeverity;

namespace DpcConsumers;

[ClassInterface(ClassInterfaceType.None)]
public class DpcConsumer : DpcEventSink, IDpcConsumer, ILogSink
{
    private readonly string m_consumerName;
    private readonly ILogger? m_logger;

    public delegate void MessageHandler(LogSeverity severity, string message);

    public event MessageHandler? MessageReceived;

    public DpcConsumer(string consumerName)
    {
        m_consumerName = string.Empty;
        m_logger = LogManager.GetCurrentClassLogger();

        // An empty name is rejected with ArgumentNullException, the same as null, and this check
        // runs only after the logger has been obtained.
        if (string.IsNullOrEmpty(consumerName))
        {
            throw new ArgumentNullException(nameof(consumerName));
        }

        m_consumerName = consumerName;

        m_logger?.Info($"Created DPC Consumer: {m_consumerName}");
    }

    public void GetName([In] IntPtr buffer, [In, Out, MarshalAs(UnmanagedType.U8)] ref ulong bufferSize)
    {
        m_logger?.Debug($"getName called with buffer={buffer}, bufferSize={bufferSize}");

        // The size counts UTF-16 characters, not bytes: for the name "abc" it is 3, and
        // Marshal.Copy below writes 6 bytes.
        var requiredSize = (ulong)m_consumerName.Length;

        // Both failure paths store the required size in bufferSize before throwing, so the caller
        // can size a buffer and call again.
        if (buffer == IntPtr.Zero)
        {
            bufferSize = requiredSize;
            m_logger?.Debug($"Returning required buffer size: {requiredSize}");

            throw new COMException("Buffer cannot be null", MessageCodeHelper.ResponseCodeTwo());
        }

        if (bufferSize < requiredSize)
        {
            bufferSize = requiredSize;
            m_logger?.Debug($"Buffer too small, returning required size: {requiredSize}");

            throw new COMException($"Buffer too small. Required: {requiredSize} characters", MessageCodeHelper.ResponseCodeEight());
        }

        var consumerNameCharacters = m_consumerName.ToCharArray();
        Marshal.Copy(consumerNameCharacters, 0, buffer, m_consumerName.Length);
        bufferSize = requiredSize;

        m_logger?.Debug($"Successfully wrote consumer name: {m_consumerName}");
    }

    /// <summary>
    /// With no subscriber, the message is dropped and no error is raised.
    /// </summary>
    public void Write([In, MarshalAs(UnmanagedType.U4)] LogSeverity severity, [In, MarshalAs(UnmanagedType.LPWStr)] string message) => this.MessageReceived?.Invoke(severity, message);
}
