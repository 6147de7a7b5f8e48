/*
 * Implements the consumer side of the COM contract in managed code. It gives native callers its
 * name, relays native debug lines to OnDebugLogMessage, and turns native event objects into
 * OnEvent notifications. For each event it reads the GUID and maps it to a CMEvent. It then asks
 * for the payload size with a null buffer, allocates unmanaged memory, reads the UTF-16 payload
 * and raises OnEvent. Failures surface as COMException carrying a CMResults code.
 */
using System;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using ConfigManagerApi.Constants;
using ConfigManagerApi.Interfaces.Consumer;
using ConfigManagerApi.Interfaces.Library;
using ConfigManagerApi.Internal.Constants;
using NLog;

namespace ConfigManagerApi.Consumer
{
    public class CMConsumer : ICMDebugLogCallback, ICMConsumer, ICMEvents
    {
        public delegate void OnDebugLogMessageDelegate(Internal.Constants.DebugLogSeverity severity, string message);
        public delegate void OnEventDelegate(CMEvent cmEvent, string eventData);

        public event OnDebugLogMessageDelegate? OnDebugLogMessage;
        public event OnEventDelegate? OnEvent;

        private readonly string _consumerName = string.Empty;

        /// <summary>
        /// Throws ArgumentNullException for an empty name as well as a null one, so _consumerName
        /// is never empty after construction.
        /// </summary>
        public CMConsumer(string consumerName)
        {
            if (string.IsNullOrEmpty(consumerName))
            {
                throw new ArgumentNullException(nameof(consumerName));
            }
            _consumerName = consumerName;
        }
        /// <summary>
        /// bufferSize points to a 64-bit capacity. If buffer is null or the capacity is below the
        /// name's length in characters, the length is written back and CM_E_BUFFER_TOO_SMALL is
        /// thrown. Otherwise the UTF-16 bytes and a two-byte terminator are copied in. Example:
        /// "abc" needs 3, so a capacity of 3 passes, and 6 bytes plus 2 terminator bytes are
        /// written.
        /// </summary>
        public void getName(nint buffer, nint bufferSize)
        {
            // With no size pointer there is nowhere to report the required length, so the call is
            // rejected as an invalid parameter.
            if (bufferSize == IntPtr.Zero)
            {
                throw new COMException("bufferSize parameter is null", CMResults.CM_E_INVALID_PARAMETER);
            }

            ulong requiredSize = (ulong)_consumerName.Length;
            ulong currentBufferSize = (ulong)Marshal.ReadInt64(bufferSize);

            if (buffer == IntPtr.Zero || currentBufferSize < requiredSize)
            {
                Marshal.WriteInt64(bufferSize, (long)requiredSize);
                throw new COMException($"Buffer too small. Required: {requiredSize}", CMResults.CM_E_BUFFER_TOO_SMALL);
            }
            byte[] bytes = Encoding.Unicode.GetBytes(_consumerName);
            IntPtr ptr = buffer;
            foreach (byte b in bytes)
            {
                Marshal.WriteByte(ptr, b);
                ptr += 1;
            }
            Marshal.WriteInt16(ptr, 0); // Write null terminator for UTF-16
            // On success the character count, without the terminator, is written back as well.
            Marshal.WriteInt64(bufferSize, (long)requiredSize);
        }

        /// <summary>
        /// Native code reaches this only through the COM interface. It just relays the line to
        /// OnDebugLogMessage, so the line is dropped when nothing is subscribed.
        /// </summary>
        void ICMDebugLogCallback.logMessage(Internal.Constants.DebugLogSeverity messageSeverity, string message)
        {
            OnDebugLogMessage?.Invoke(messageSeverity, message);
        }

        void ICMEvents.onEvent(ICMEvent eventObject)
        {
            if (eventObject == null)
            {
                OnDebugLogMessage?.Invoke(Internal.Constants.DebugLogSeverity.Error, "Received null event object in onEvent.");
                throw new COMException("Received null event object in onEvent.", CMResults.CM_E_INVALID_PARAMETER);
            }

            //Get event id
            Guid eventId;
            try
            {
                eventObject.getEventId(out eventId);
            }
            catch (COMException comEx)
            {
                OnDebugLogMessage?.Invoke(Internal.Constants.DebugLogSeverity.Error, $"Failed to get event ID: {CMResults.ToString(comEx.HResult)}");
                throw;
            }
            catch (Exception ex)
            {
                OnDebugLogMessage?.Invoke(Internal.Constants.DebugLogSeverity.Error, $"Failed to get event ID, exception: {ex.Message}");
                throw new COMException("Failed to get event ID: " + ex.Message, CMResults.CM_E_FAIL);
            }

            // A GUID that maps to no CMEvent throws CM_E_INVALID_PARAMETER without writing a log
            // line.
            CMEvent? cmEvent = CMEvents.GetEventType(eventId);
            if (cmEvent == null)
            {
                throw new COMException($"Unknown event type received. Event ID: {eventId}", CMResults.CM_E_INVALID_PARAMETER);
            }

            //Get event data 
            ulong bufferSize = 0;
            // This call only asks for the payload length. CM_E_BUFFER_TOO_SMALL is the expected
            // result and falls through with bufferSize set. CM_E_NO_DATA and any other HRESULT are
            // logged and rethrown, and non-COM exceptions become CM_E_FAIL.
            try
            {
                eventObject.getEventData(IntPtr.Zero, ref bufferSize);
            }
            catch (COMException comEx)
            {
                if (comEx.HResult == CMResults.CM_E_NO_DATA)
                {
                    OnDebugLogMessage?.Invoke(Internal.Constants.DebugLogSeverity.Info, $"Event has no data, CMEvent: {CMEvents.GetEventType(eventId)?.ToString() ?? "Unknown"}");
                    throw;
                }
                else if (comEx.HResult != CMResults.CM_E_BUFFER_TOO_SMALL)
                {
                    OnDebugLogMessage?.Invoke(Internal.Constants.DebugLogSeverity.Error, $"Unexpected result when querying buffer size: {CMResults.ToString(comEx.HResult)}, CMEvent: {CMEvents.GetEventType(eventId)?.ToString() ?? "Unknown"}");
                    throw;
                }
            }
            catch (Exception ex)
            {
                OnDebugLogMessage?.Invoke(Internal.Constants.DebugLogSeverity.Error, $"Failed to query buffer size, exception: {ex.Message}, CMEvent: {CMEvents.GetEventType(eventId)?.ToString() ?? "Unknown"}");
                throw new COMException("Failed to query buffer size: " + ex.Message + ", CMEvent: " + (CMEvents.GetEventType(eventId)?.ToString() ?? "Unknown"), CMResults.CM_E_FAIL);
            }

            // A zero size that came without a CM_E_NO_DATA error is treated as malformed input.
            if (bufferSize == 0)
            {
                OnDebugLogMessage?.Invoke(Internal.Constants.DebugLogSeverity.Error, "Buffer size is zero but result is not CM_E_NO_DATA, CMEvent: " + (CMEvents.GetEventType(eventId)?.ToString() ?? "Unknown"));
                throw new COMException("Buffer size is zero but result is not CM_E_NO_DATA, CMEvent: " + (CMEvents.GetEventType(eventId)?.ToString() ?? "Unknown"), CMResults.CM_E_INVALID_PARAMETER);
            }

            // Holds bufferSize UTF-16 characters plus a terminator at two bytes each, so a
            // bufferSize of 10 allocates 22 bytes.
            IntPtr dataBuffer = Marshal.AllocHGlobal((int)(bufferSize + 1) * 2); // Allocate UTF-16 buffer
            try
            {
                eventObject.getEventData(dataBuffer, ref bufferSize);
                // Reads exactly the character count returned by the second call, so the string
                // does not depend on a terminator.
                string eventData = Marshal.PtrToStringUni(dataBuffer, (int)bufferSize) ?? string.Empty;

                OnDebugLogMessage?.Invoke(Internal.Constants.DebugLogSeverity.Info, $"Event received successfully, CMEvent: {CMEvents.GetEventType(eventId)?.ToString() ?? "Unknown"}");
                // Handlers run inside this try block. A handler's COMException is logged and
                // rethrown, and any other handler exception is rethrown as CM_E_FAIL.
                OnEvent?.Invoke(cmEvent.Value, eventData);
            }
            catch (COMException comEx)
            {
                OnDebugLogMessage?.Invoke(Internal.Constants.DebugLogSeverity.Error, $"Failed to get event data: {CMResults.ToString(comEx.HResult)}, CMEvent: {CMEvents.GetEventType(eventId)?.ToString() ?? "Unknown"}");
                throw;
            }
            catch (Exception ex)
            {
                OnDebugLogMessage?.Invoke(Internal.Constants.DebugLogSeverity.Error, $"Failed to handle event, exception: {ex.Message}, CMEvent: {CMEvents.GetEventType(eventId)?.ToString() ?? "Unknown"}");
                throw new COMException("Failed to handle event: " + ex.Message + ", CMEvent: " + (CMEvents.GetEventType(eventId)?.ToString() ?? "Unknown"), CMResults.CM_E_FAIL);
            }
            finally
            {
                // The memory is unmanaged, so it is released here on every path, including handler
                // failures.
                Marshal.FreeHGlobal(dataBuffer);
            }
        }
    }
}
