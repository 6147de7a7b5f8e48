using System.Runtime.InteropServices;
using DpcConsumerContracts;
using DpcInterop;
using DpcInteropV2;
using DpcMessages;
using Microsoft.Extensions.Logging;
using NLog;
using ILogger = NLog.ILogger;

namespace DpcConsumers;

/// <summary>
/// COM implementation of the DPC Message Consumer.
/// </summary>
[ClassInterface(ClassInterfaceType.None)]
public class DpcConsumer : IDPCConsumer, IDPCConsumer2, IDpcStatusSource
{
    /// <summary>
    /// Handler for messages received from DPC.
    /// </summary>
    public delegate void StatusChangedHandler(DPCMessageSeverity severity, string message);

    /// <summary>
    /// Event raised when a message is received from DPC.
    /// </summary>
    public event StatusChangedHandler? StatusChanged;
    
    /// <summary>
    /// Logger instance for the consumer.
    /// </summary>
    private readonly ILogger? _logger = LogManager.GetCurrentClassLogger();
    
    /// <summary>
    /// Name of the consumer instance.
    /// </summary>
    private readonly string _consumerName = string.Empty;

    /// <summary>
    /// Initializes a new instance of the <see cref="DpcConsumer"/> class.
    /// </summary>
    /// <param name="consumerName">Name of the consumer instance. Must not be null or empty.</param>
    /// <exception cref="ArgumentNullException">Thrown when consumerName is null or empty.</exception>
    public DpcConsumer(string consumerName)
    {
        // An empty name fails here, so GetName can always report a nonzero required size.
        if (string.IsNullOrEmpty(consumerName))
            throw new ArgumentNullException(nameof(consumerName));
            
        _consumerName = consumerName;
        // Logged once per instance so each consumer name can be traced in the logs.
        _logger?.Info("Created DPC Consumer: " + _consumerName);
    }

    /// <summary>
    /// Gets the name of this consumer instance.
    /// </summary>
    /// <param name="buffer">Pointer to buffer to receive the name.</param>
    /// <param name="bufferSize">On input, size of buffer in characters. On output, number of characters required.</param>
    /// <exception cref="COMException">Thrown when buffer is null or too small.</exception>
    public void GetName([In] nint buffer, [In][Out][MarshalAs(UnmanagedType.U8)] ref ulong bufferSize)
    {
        _logger?.Debug($"getName called with buffer={buffer}, bufferSize={bufferSize}");

        // The size is counted in UTF-16 characters, not bytes, and no terminating null is counted
        // or written.
        ulong requiredSize = (ulong)_consumerName.Length;

        // For C++ COM compatibility: if buffer is null, this is a size query
        if (buffer == IntPtr.Zero)
        {
            // The required size is written back before the throw so a caller can read it from the
            // ref parameter and retry with a larger buffer.
            bufferSize = requiredSize;
            _logger?.Debug($"Returning required buffer size: {requiredSize}");
            throw new COMException("Buffer cannot be null", Marshal.GetHRForLastWin32Error());
        }

        // Check if buffer is large enough
        if (bufferSize < requiredSize)
        {
            // As with the null buffer, the caller gets the required size back before the failure
            // is raised.
            bufferSize = requiredSize;
            _logger?.Debug($"Buffer too small, returning required size: {requiredSize}");
            throw new COMException($"Buffer too small. Required: {requiredSize} characters", Marshal.GetHRForLastWin32Error());
        }

        // Copy string to the unmanaged buffer
        Marshal.Copy(_consumerName.ToCharArray(), 0, buffer, _consumerName.Length);
        // On success bufferSize is set to the characters written, which may be less than the
        // capacity the caller passed in.
        bufferSize = requiredSize;
        _logger?.Debug($"Successfully wrote consumer name: {_consumerName}");
    }

    /// <summary>
    /// Called by DPC when a message is available.
    /// </summary>
    /// <param name="severity">Severity level of the message.</param>
    /// <param name="message">The message content.</param>
    public void Notify([In][MarshalAs(UnmanagedType.U4)] DPCMessageSeverity severity, [In][MarshalAs(UnmanagedType.LPWStr)] string message)
    {
        // Raise event to notify subscribers
        StatusChanged?.Invoke(severity, message);
    }
}
