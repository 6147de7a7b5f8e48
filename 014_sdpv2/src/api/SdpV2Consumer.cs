using System;
using System.Runtime.InteropServices;
using System.Text;
using NLog;
using sdpv2.api.constants;
using sdpv2.api.interfaces;

namespace sdpv2.api
{
    /// <summary>
    /// The host side that sdpv2-client.dll calls back: the consumer's name, its debug log
    /// messages and the events it was registered for, each read into a string.
    /// </summary>
    [ComVisible(true)]
    public class SdpV2Consumer : ISdpV2Consumer, ISdpV2DebugLogCallback, ISdpV2EventCallback
    {
        private readonly string _consumerName;
        private readonly ILogger? _logger;

        public event ISdpV2API.SdpV2EventDelegate? OnEvent;

        public SdpV2Consumer(string consumerName, ILogger? logger)
        {
            _consumerName = consumerName;
            _logger = logger;
        }

        /// <summary>
        /// bufferSize is the size in characters, the terminator included; a buffer that is too
        /// small gets the required size back with SDPV2_E_BUFFER_TOO_SMALL.
        /// </summary>
        public void getName(IntPtr buffer, ref ulong bufferSize)
        {
            ulong requiredSize = (ulong)_consumerName.Length + 1;
            if (bufferSize < requiredSize || buffer == IntPtr.Zero)
            {
                bufferSize = requiredSize;
                throw new COMException("Buffer too small. Required: " + requiredSize, HRESULT.SDPV2_E_BUFFER_TOO_SMALL);
            }

            byte[] nameBytes = Encoding.Unicode.GetBytes(_consumerName);
            Marshal.Copy(nameBytes, 0, buffer, nameBytes.Length);
            Marshal.WriteInt16(buffer + nameBytes.Length, 0);
            bufferSize = requiredSize;
        }

        public void logMessage(DebugLogSeverity messageSeverity, string message)
        {
            switch (messageSeverity)
            {
                case DebugLogSeverity.Error: _logger?.Error(message); break;
                case DebugLogSeverity.Warning: _logger?.Warn(message); break;
                case DebugLogSeverity.Info: _logger?.Info(message); break;
                default: _logger?.Trace(message); break;
            }
        }

        public void eventReceived(ISdpV2Event eventObject)
        {
            if (eventObject == null)
                throw new COMException("Invalid parameter: eventObject", HRESULT.SDPV2_E_INVALID_PARAMETER);

            var eventId = Guid.Empty;
            eventObject.getEventId(ref eventId);
            OnEvent?.Invoke(eventId, ReadEventData(eventObject));
        }

        /// <summary>
        /// Asks for the size first (an event without data answers SDPV2_E_NO_DATA), then reads the
        /// UTF-16 text into a zeroed buffer one character longer.
        /// </summary>
        private static string? ReadEventData(ISdpV2Event eventObject)
        {
            ulong size = 0;
            try
            {
                eventObject.getEventData(IntPtr.Zero, ref size);
            }
            catch (COMException ex) when (ex.HResult == HRESULT.SDPV2_E_NO_DATA)
            {
                return null;
            }
            catch (COMException ex) when (ex.HResult == HRESULT.SDPV2_E_BUFFER_TOO_SMALL)
            {
            }

            int bytes = (int)(size + 1) * sizeof(char);
            IntPtr buffer = Marshal.AllocHGlobal(bytes);
            try
            {
                for (int i = 0; i < bytes; i++)
                    Marshal.WriteByte(buffer, i, 0);
                eventObject.getEventData(buffer, ref size);
                return Marshal.PtrToStringUni(buffer);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
