using System;
using System.Runtime.InteropServices;

namespace sdpv2.api.interfaces
{
    /// <summary>
    /// Interface to manage SDPv2 events.
    /// </summary>
    [ComImport]
    [Guid("53445076-3269-6E74-6610-50E3EF2F9F02")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface ISdpV2Event
    {
        /// <summary>
        /// Retrieves the GUID of the event.
        /// </summary>
        /// <param name="eventId">on success, the GUID of the event will be retrieved on this
        /// reference object passed on as parameter.</param>
        void getEventId([In, Out] ref Guid eventId);

        /// <summary>
        /// Retrieves the data contained in the event object.
        /// </summary>
        /// <param name="buffer">the host allocated buffer into which the library should write the
        /// Data of the event.</param>
        /// <param name="bufferSize">caller/host should provide the
        /// size of the buffer, if the provided buffer is insufficient to contain the Data, library
        /// sets this parameter to the required buffer size</param>
        void getEventData([In] IntPtr buffer, [In, Out, MarshalAs(UnmanagedType.U8)] ref ulong bufferSize);
    }
}
