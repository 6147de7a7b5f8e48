/*
 * Receives COM callbacks from the DPC connection monitor, maps the event's kind GUID to a
 * DpcEventType, reads the event's text and raises EventRaised with both. The text is read in two
 * calls, one to learn the length and one to fill a buffer of that size. An unknown kind, or an
 * event without text, makes HandleEvent throw a COMException back to the caller.
 */
using System;
using System.Runtime.InteropServices;

using NLog;

using Zenrora.CrossSolution;

using DorlaTor.Core.EventReporters;

using Zenrora.Yarkon.Proto;

namespace App.Dpc.Events
{
    /// <summary>
    /// COM callback sink for the DPC connection monitor. Each recognised monitor
    /// event is read and raised through <see cref="EventRaised"/> with its data.
    /// </summary>
    public partial class DpcEventSink : Zenrora.Yarkon.Proto.DpcConnMonitor.EventsCallback
    {
        /// <summary>
        /// The three kinds recognised; getKind output is compared against these values.
        /// </summary>
        private static readonly Guid EventV4Guid = new("44504365-7674-885E-10DE-4A0546AABDA9");
        private static readonly Guid EventV5Guid = new("44504365-7674-3CCA-F056-AF264245AEBA");
        private static readonly Guid EventV6Guid = new("44504365-7674-45FC-AABA-E77E1EBD2A40");
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public event EventHandler<EventGeneratedContext> EventRaised;

        public void HandleEvent([In] Zenrora.Yarkon.Proto.DpcConnMonitor.IEvent dpcEvent)
        {
            // A null event is rejected with a COMException instead of a null-reference error.
            if (dpcEvent == null)
            {
                throw new COMException("Event object is NULL", COMHelpers.ErrorPointer());
            }

            dpcEvent.getKind(out Guid kind);

            var handled = false;

            if (kind == EventV4Guid)
            {
                handled = HandleEvent(DpcEventType.EVT_POLICY_ENFORCE_BEGIN, dpcEvent);
            }
            else if (kind == EventV5Guid)
            {
                handled = HandleEvent(DpcEventType.EVT_POLICY_GET_BEGIN, dpcEvent);
            }
            else if (kind == EventV6Guid)
            {
                handled = HandleEvent(DpcEventType.EVT_CONNECTED, dpcEvent);
            }

            // Both an unrecognised kind and an event with empty text end here.
            if (!handled)
            {
                throw new COMException("[Dpc] Failed to handle onEvent message.", COMHelpers.ErrorException());
            }
        }

        private string RetrieveEventData(Zenrora.Yarkon.Proto.DpcConnMonitor.IEvent a)
        {
            // Receives the text length in characters from the first call.
            ulong fileAndLineNumberCestrLength = 0;

            try
            {
                // The first call passes no buffer to learn the length; an insufficient-buffer
                // HRESULT is expected and falls through with the length filled in.
                a.getFileAndLine(IntPtr.Zero, ref fileAndLineNumberCestrLength);
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // No data returns an empty string, which makes the caller report the event as
                // unhandled.
                if (ex.HResult == COMHelpers.ErrorNoData())
                {
                    _logger.Trace("Received event with no data");
                    return string.Empty;
                }

                if (ex.HResult != COMHelpers.ErrorInsufficentBuffer())
                {
                    _logger.Warn($"Unexpected HRESULT code when trying to get event data: {ex.HResult}");
                    throw;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unexpected exception when reading event data");
                throw new COMException("Failed to retrieve event data", COMHelpers.ErrorException());
            }

            using UnmanagedMemory unmanagedMemory = new UnmanagedMemory((int)(fileAndLineNumberCestrLength * 2));

            // The buffer above is length*2 bytes for UTF-16, for example 80 bytes for 40
            // characters; this second call fills it.
            a.getFileAndLine(unmanagedMemory.get(), ref fileAndLineNumberCestrLength);

            // Exactly length characters are read, so the string does not depend on a terminator.
            return Marshal.PtrToStringUni(unmanagedMemory.get(), (int)fileAndLineNumberCestrLength);
        }

        private bool HandleEvent(DpcEventType type, Zenrora.Yarkon.Proto.DpcConnMonitor.IEvent a)
        {
            var data = RetrieveEventData(a);
            if (!string.IsNullOrEmpty(data))
            {
                // Handlers run synchronously on the COM callback thread; with no subscribers the
                // event still counts as handled.
                EventRaised?.Invoke(this, new EventGeneratedContext(type, data));

                return true;
            }

            return false;
        }
    }
}
