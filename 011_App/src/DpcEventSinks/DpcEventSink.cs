/*
 * Receives DPC events over COM and picks a log kind from each event's GUID. It reads the event's
 * text in two calls, first for the size and then to fill a buffer, and raises EventReceived with
 * that kind and text. An unknown id, or an event without text, makes ReceiveEvent throw a
 * COMException.
 */
using System;
using System.Runtime.InteropServices;

using NLog;
using Zenrora.CrossSolution;

using Events.DpcCallbacks;
using SdpMessageCodes;
using DpcEvents;

namespace DpcEventSinks;

public partial class DpcEventSink : IDpcEventSink
{
    private static readonly Guid OnErrorEvent = new("44504365-7674-885E-10DE-4A0546AABDA9");

    private static readonly Guid OnWarnEvent = new("44504365-7674-3CCA-F056-AF264245AEBA");

    private static readonly Guid OnDebugEvent = new("44504365-7674-45FC-AABA-E77E1EBD2A40");
    private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

    public EventHandler<DpcEventArgs>? EventReceived;

    public void ReceiveEvent([In] IDpcEvent evt)
    {
        if (evt == null)
        {
            throw new COMException("Event object is NULL", MessageCodeHelper.ResponseCodeTwo());
        }

        evt.getId(out Guid eventId);

        bool isSuccess = false;

        // An id that matches none of the three fields leaves isSuccess false and falls through to
        // the throw below.
        if (eventId == OnErrorEvent)
        {
            isSuccess = this.HandleEvent(DpcEventKind.Error, evt);
        }
        else if (eventId == OnWarnEvent)
        {
            isSuccess = this.HandleEvent(DpcEventKind.Warning, evt);
        }
        else if (eventId == OnDebugEvent)
        {
            isSuccess = this.HandleEvent(DpcEventKind.Debug, evt);
        }

        if (!isSuccess)
        {
            throw new COMException("[Dpc] Failed to handle onEvent message.", MessageCodeHelper.ResponseCodeOne());
        }
    }

    private string? GetEventData(IDpcEvent evt)
    {
        var resultPointer = IntPtr.Zero;
        ulong resultSize = 0;

        try
        {
            // The first call passes no buffer, only to learn the length in characters through
            // resultSize; the no-data code instead returns an empty string.
            evt.getData(IntPtr.Zero, ref resultSize);
        }
        catch (COMException ex)
        {
            if (ex.HResult == MessageCodeHelper.ResponseCodeSeven())
            {
                Logger.Trace("Received event with no data");
                return string.Empty;
            }
            else if (ex.HResult == MessageCodeHelper.ResponseCodeEight())
            {
                // Within getData, on the first call (buffer is NULL), we expect to get ERROR_INSUFFICIENT_BUFFER error
                // in this case - this is expected
            }
            else
            {
                Logger.Warn($"Unexpected HRESULT code when trying to get event data: {ex.HResult}");
                throw;
            }
        }
        catch (Exception ex)
        {
            // A failure that is not a COMException is logged and rethrown as a COMException, so
            // the COM caller gets an HRESULT.
            Logger.Error(ex, "Unexpected exception when reading event data");
            throw new COMException("Failed to retrieve event data", MessageCodeHelper.ResponseCodeOne());
        }

        // Allocates two bytes per UTF-16 character, so a resultSize of 5 gives 10 bytes. The block
        // is disposed when the method returns, after PtrToStringUni has copied the text into a
        // managed string.
        using var memory = new UnmanagedMemory((int)(resultSize * 2));

        resultPointer = memory.get();

        evt.getData(resultPointer, ref resultSize);

        return Marshal.PtrToStringUni(resultPointer, (int)resultSize);
    }

    private bool HandleEvent(DpcEventKind logLevel, IDpcEvent evt)
    {
        var logResult = this.GetEventData(evt);

        // Empty text, including the no-data case, reports failure, so ReceiveEvent throws.
        if (!string.IsNullOrEmpty(logResult))
        {
            this.EventReceived?.Invoke(this, new DpcEventArgs(logLevel, logResult));

            return true;
        }

        return false;
    }
}
