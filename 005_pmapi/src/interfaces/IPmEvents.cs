using System;
using System.Runtime.InteropServices;

namespace pm.api.interfaces
{
    /// <summary>
    /// Defines a contract for receiving event notifications from PM components via COM interop.
    /// </summary>
    /// <remarks>
    /// Implement this interface to enable event-driven communication between Proactive Monitor COM components.
    /// When an event is published, the onEvent method is called with the event data. This interface is designed for
    /// use in interop scenarios where PM components need to notify client code of asynchronous events. Thread safety
    /// and lifetime management of event handlers are the responsibility of the implementer.
    /// </remarks>
    [
        ComImport,
        ComVisible(true),
        Guid("504D6569-6E74-6645-7665-6E74733B3B01"),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown)
    ]
    public interface IPmEvents
    {
        /// <summary>
        /// Handles an event for the specified event object.
        /// </summary>
        /// <param name="eventObject">The event object that triggered the event handler. Cannot be null.</param>
        void onEvent([In, MarshalAs(UnmanagedType.Interface)] IPmEvent eventObject);
    }
}
