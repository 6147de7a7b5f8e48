using System;
using System.Runtime.InteropServices;

namespace pm.api.interfaces
{
    /// <summary>
    /// Represents a cross-language event that can provide its unique identifier and associated data to interop
    /// consumers.
    /// </summary>
    /// <remarks>
    /// Implement this interface to enable event propagation and data retrieval between
    /// unmanaged and managed code using COM interop. Consumers can use getEventId to identify the event and
    /// getEventData to retrieve additional information about the event, if any. This interface is commonly used to
    /// bridge event models across different programming languages and platforms.
    /// </remarks>
    [
        ComImport,
        ComVisible(true),
        Guid("504D6569-6E74-6645-7665-6E74733A0101"),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown)
    ]
    public interface IPmEvent
    {
        /// <summary>
        /// Retrieves the unique identifier (GUID) associated with the current event.
        /// </summary>
        /// <param name="eventId">A reference to a Guid variable that will receive the event's unique identifier. The value is set by this method.</param>
        void getEventId(
            [In, Out] ref Guid eventId);
        /// <summary>
        /// Retrieves the data associated with the current event into the provided buffer.
        /// </summary>
        /// <param name="buffer">If not null, the buffer to receive the event data. If null, only the required size is returned.</param>
        /// <param name="bufferSize">On entry, contains the size of the buffer pointed to by buffer. After the method completes, contains
        /// the required size if the buffer was too small.</param>
        void getEventData(
            [In] IntPtr buffer,
            [In, Out, MarshalAs(UnmanagedType.U8)] ref ulong bufferSize);
    }
}
