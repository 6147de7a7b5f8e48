using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using pm.api.constants;
using pm.api.interfaces;

namespace pm.api.impl
{
    /// <summary>
    /// Implements the IPmConsumer, IPmDebugLogCallback, and IPmEvents interfaces, with support for processing and
    /// delivering events from a source using the Proactive Monitor.
    /// </summary>
    /// <remarks>Use PmConsumerImpl to receive and process notifications from a PM Library, including
    /// consumer identification, logging, and event-driven communication. This class exposes events for handling debug
    /// log messages and consumer-specific events. Thread safety is not guaranteed; if multiple threads interact with an
    /// instance, external synchronization should be used.</remarks>
    [ComVisible(true)]
    public class PmConsumerImpl : PmEventsImpl, IPmConsumer, IPmDebugLogCallback
    {
        /// <summary>
        /// Represents a delegate for handling PM debug log messages, including severity level and message.
        /// </summary>
        /// <param name="severity">The severity level of the debug log message, indicating its importance or type.</param>
        /// <param name="message">The content of the debug log message.</param>
        public delegate void OnPmDebugLogMessage(LogSeverity severity, string message);

        /// <summary>
        /// Represents a delegate for handling PM events, including the event identifier and event data.
        /// </summary>
        /// <param name="eventId">The unique identifier of the received event.</param>
        /// <param name="eventData">The data associated with the event, or an empty string if there is none.</param>
        public delegate void OnPmEventReceived(Guid eventId, string eventData);

        /// <summary>
        /// Occurs when an event is received from the PM Library.
        /// </summary>
        public event OnPmEventReceived? OnPmEvent;

        /// <summary>
        /// Occurs when a new debug log message is generated for the PM Library.
        /// </summary>
        /// <remarks>
        /// Subscribe to this event to receive notifications about debug log messages generated during
        /// execution. This can be useful for diagnostics, monitoring, or custom logging scenarios. Ensure proper
        /// exception handling within event subscribers to avoid disrupting the main execution flow.
        /// </remarks>
        public event OnPmDebugLogMessage? OnDebugLogMessage;

        private readonly string _consumerName = string.Empty;

        /// <summary>
        /// Initializes a new instance of the PmConsumerImpl class with the specified consumer name.
        /// </summary>
        /// <remarks>
        /// The consumer name identifies this consumer when sending messages. If no logger is provided,
        /// no diagnostic output is written.
        /// </remarks>
        /// <param name="consumerName">The unique name assigned to this message consumer. This parameter cannot be null or empty.</param>
        /// <param name="logger">The logger instance used for diagnostic output. If null, logging is disabled.</param>
        /// <exception cref="ArgumentNullException">Thrown if consumerName is null or empty.</exception>
        public PmConsumerImpl(string consumerName, ILogger? logger = null) :
            base(logger)
        {
            if (string.IsNullOrEmpty(consumerName))
            {
                throw new ArgumentNullException(nameof(consumerName));
            }

            _consumerName = consumerName;
        }

        #region IPmConsumer Implementation

        /// <summary>
        /// Retrieves the unique name associated with the current instance.
        /// </summary>
        /// <param name="buffer">Pointer to buffer which will receive the name.  IntPtr.Zero if the name is not required.</param>
        /// <param name="bufferSize">On Entry, contains the size of the buffer. On a successful return, contains the number of characters in the name, including the terminating NULL character.</param>
        /// <exception cref="COMException">PM_E_BUFFER_TOO_SMALL If the buffer provided was too small.</exception>
        public void getName(
            [In] IntPtr buffer,
            [In, Out, MarshalAs(UnmanagedType.U8)] ref ulong bufferSize)
        {
            // Counts UTF-16 characters, not bytes. For a 5-character name the size is 6, and the
            // write fills 12 bytes of name plus a 2-byte terminator.
            ulong requiredsize = (ulong)_consumerName.Length + 1; // Includes null terminator

            // The size check runs before the null-buffer check, so a size query with a zero buffer
            // and size 0 gets the required size back with PM_E_BUFFER_TOO_SMALL.
            if (bufferSize < requiredsize)
            {
                bufferSize = requiredsize;
                throw new COMException($"Buffer too small. Required: {requiredsize}", HRESULT.PM_E_BUFFER_TOO_SMALL);
            }

            // A null buffer with a large enough size is an error here, not a size query.
            if (buffer == IntPtr.Zero)
            {
                throw new COMException("buffer is NULL", HRESULT.PM_E_INVALID_PARAM);
            }

            byte[] nameBytes = Encoding.Unicode.GetBytes(_consumerName);
            Marshal.Copy(nameBytes, 0, buffer, nameBytes.Length);
            // Write null terminator
            Marshal.WriteInt16(buffer + nameBytes.Length, 0); 
            
            bufferSize = requiredsize;
            
            return;
        }

        #endregion

        #region IPmDebugLogCallback Implementation

        /// <summary>
        /// Logs a message with the specified severity level.
        /// </summary>
        /// <param name="messageSeverity">The severity level of the message to be logged. Determines the importance or type of the message.</param>
        /// <param name="message">The text of the message to log. Cannot be null or empty.</param>
        public void logMessage(
            [In, MarshalAs(UnmanagedType.U4)] LogSeverity messageSeverity,
            [In, MarshalAs(UnmanagedType.LPWStr)] string message)
        {
            internalLogMessage(messageSeverity, message);
            return;
        }

        #endregion

        #region Private Methods

        // Invoke the OnPmEvent callback if set.
        protected override void internalOnPmEvent([In] Guid eventId, [In] string eventData)
        {
            OnPmEvent?.Invoke(eventId, eventData);
        }

        // By default, this method invokes the OnDebugLogMessage callback with the provided message and severity. Derived classes may override this method to handle logging differently.
        protected virtual void internalLogMessage(LogSeverity messageSeverity, string message)
        {
            OnDebugLogMessage?.Invoke(messageSeverity, message);
        }

        #endregion
    }

    /// <summary>
    /// Provides an implementation of the IPmEvents interface for handling event-driven communication between
    /// COM components.
    /// </summary>
    /// <remarks>
    /// PmEventsImpl is designed to receive events from COM components and dispatch them for further
    /// processing. Derived classes can override the internalOnPmEvent method to implement custom event handling logic.
    /// </remarks>
    public class PmEventsImpl : IPmEvents
    {
        private readonly ILogger? _logger;

        /// <summary>
        /// Initializes a new instance of the PmEventsImpl class, optionally using the specified logger for diagnostic
        /// output.
        /// </summary>
        /// <remarks>
        /// If no logger is provided, no logging output is written.
        /// </remarks>
        /// <param name="logger">The logger instance used for recording events within the PmEventsImpl. If null, logging is disabled.</param>
        public PmEventsImpl(ILogger? logger = null)
        {
            _logger = logger;
        }

        #region IPmEvents Implementation

        /// <summary>
        /// Handles an event by processing its identifier and associated data, and invokes the corresponding event
        /// handler.
        /// </summary>
        /// <param name="eventObject">An object that implements the IPmEvent interface, providing the event's identifier and data. Cannot be null.</param>
        /// <exception cref="COMException">PM_E_INVALID_PARAM If the provided eventObject is null.</exception>
        /// <exception cref="COMException">PM_E_FAIL If the event handling fails due to an unexpected error.</exception>
        public void onEvent([In, MarshalAs(UnmanagedType.Interface)] IPmEvent eventObject)
        {
            if (eventObject == null)
            {
                throw new COMException("Invalid parameter: eventObject", HRESULT.PM_E_INVALID_PARAM);
            }

            Guid eventId = new Guid();
            try
            {
                eventObject.getEventId(ref eventId);
            }
            catch (COMException comEx)
            {
                _logger?.Warn(comEx, $"Failed to get event id from event object. hResult={comEx.ErrorCode}");
                throw;
            }
            catch (Exception ex)
            {
                _logger?.Warn(ex, "Failed to get event id from event object. Unknown exception: " + ex.Message);
                throw new COMException("Failed to get event id. Unknown error", HRESULT.PM_E_FAIL);
            }

            string eventData = readEventData(eventObject);

            // Subscribers never receive null data; a missing payload arrives as an empty string.
            internalOnPmEvent(eventId, eventData?? string.Empty);
        }

        #endregion

        #region Private Methods

        // By default, this method does nothing. Derived classes should override this method to handle events. This allows for flexible event handling in derived classes without modifying the base class.
        protected virtual void internalOnPmEvent([In] Guid eventId, [In] string eventData)
        {
        }

        #endregion

        #region Private Methods

        private string? readEventData(IPmEvent eventObject)
        {
            string? eventData = null;
            ulong eventDataSize = 0;

            // Get the event data size. Not all events provide data; treat PM_E_NO_DATA as normal.
            try
            {
                // The size query with a null buffer is expected to fail with
                // PM_E_BUFFER_TOO_SMALL, which falls through to the allocation; PM_E_NO_DATA ends
                // with an empty string.
                eventObject.getEventData(IntPtr.Zero, ref eventDataSize);
            }
            catch (COMException ex)
            {
                if (ex.HResult == HRESULT.PM_E_NO_DATA)
                {
                    _logger?.Debug("Received event with no data");
                    return string.Empty;
                }
                else if (ex.HResult != HRESULT.PM_E_BUFFER_TOO_SMALL)
                {
                    _logger?.Error($"Unexpected HRESULT code when trying to get event data: {ex.HResult}");
                    throw;
                }
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, "Unexpected exception when reading event data");
                throw new COMException("Failed to retrieve event data", HRESULT.PM_E_FAIL);
            }

            // One extra character for the terminator, times two bytes per char. For a reported
            // size of 10 the buffer is 22 bytes.
            int buffer_size = (int)(eventDataSize + 1) * sizeof(char);
            IntPtr buffer = Marshal.AllocHGlobal(buffer_size);
            try
            {
                // Zeroing the buffer ensures PtrToStringUni finds a terminator even if the library
                // writes no null.
                for (int i = 0; i < buffer_size; i++)
                {
                    Marshal.WriteByte(buffer, i, 0);
                }

                eventObject.getEventData(buffer, ref eventDataSize);
                eventData = Marshal.PtrToStringUni(buffer);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }

            return eventData;
        }

        #endregion
    }

    /// <summary>
    /// Receives the result of an on-demand latency measurement and
    /// bridges it to a task.
    /// </summary>
    [ComVisible(true)]
    public sealed class PmMeasurementCallbackImpl : IPmMeasurementCallback
    {
        /// <summary>
        /// Continuations run asynchronously so awaiting code never runs on the library's callback
        /// thread inside onMeasurementResult.
        /// </summary>
        private readonly TaskCompletionSource<string> _completion =
            new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>Completes with the result JSON (Protocol.md "Object 8"),
        /// faults with <see cref="PmMeasurementException"/> on failure, or is cancelled.</summary>
        public Task<string> Completion => _completion.Task;

        internal void TrySetCanceled(CancellationToken cancellationToken) =>
            _completion.TrySetCanceled(cancellationToken);

        // TrySetResult no-ops if the completion was already cancelled.
        public void onMeasurementResult(
            [In, MarshalAs(UnmanagedType.I4)] int status,
            [In, MarshalAs(UnmanagedType.LPWStr)] string resultJson)
        {
            if (HRESULT.PM_HR_FAILURE(status))
            {
                _completion.TrySetException(new PmMeasurementException(status));
                return;
            }
            // A success status with no JSON is treated as a failure, so Completion never yields an
            // empty string.
            if (string.IsNullOrEmpty(resultJson))
            {
                _completion.TrySetException(new PmMeasurementException(HRESULT.PM_E_FAIL));
                return;
            }
            _completion.TrySetResult(resultJson);
        }
    }
}
