using System;
using System.Runtime.InteropServices;

namespace sdpv2.api.interfaces
{
    /// <summary>
    /// Interface to manage SDPv2 events.
    /// </summary>
    [ComImport]
    [Guid("53445076-3269-6E74-6610-50E3EF2F9F04")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface ISdpV2EventsManager
    {
        /// <summary>
        /// Registers for an event, specified by the GUID.
        /// </summary>
        /// <param name="eventId">the GUID of the event.</param>
        /// <param name="callbackObject">to which the consumer wants to be notified.</param>
        void registerForEvent([In] ref Guid eventId, [In, MarshalAs(UnmanagedType.Interface)] ISdpV2EventCallback callbackObject);

        /// <summary>
        /// On receiving this call, library would remove the consumer from the list of
        /// the registered consumers (for the relevant event).
        /// </summary>
        /// <param name="eventId">the GUID of the event. The event, this consumer
        /// previously registered with, should have the same GUID. Returns Invalid parameter, in
        /// case the event is not registered with this consumer.</param>
        void unregisterFromEvent([In] ref Guid eventId);

        /// <summary>
        /// On receiving this call, library would remove the consumer from the list of
        /// the registered consumers (for the all events).
        /// </summary>
        void unregisterFromAllEvents();
    }
}
