using System.Runtime.InteropServices;

namespace sdpv2.api.interfaces
{
    /// <summary>
    /// Interface to receive SDPv2 events.
    /// </summary>
    [ComImport]
    [Guid("53445076-3269-6E74-6610-50E3EF2F9F03")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface ISdpV2EventCallback
    {
        /// <summary>
        /// Under the hood, library calls the consumer with event from the interface object. Called
        /// by the library when trying to notify the Consumer with an Event object.
        /// </summary>
        /// <param name="eventObject">the event object used to send the event notification.</param>
        void eventReceived([In, MarshalAs(UnmanagedType.Interface)] ISdpV2Event eventObject);
    }
}
