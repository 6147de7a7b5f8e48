using System;
using System.Runtime.InteropServices;

namespace DpcEventModels;

/// <summary>
/// One event the native DPC library hands to IDpcEventSink.ReceiveEvent: getId gives the event
/// kind, getData copies the event text (UTF-16) into the caller's buffer; called with a null
/// buffer it sets dataSize to the length in characters. The native side's IID is not in this
/// source, so none is given here.
/// </summary>
[ComVisible(true)]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IDpcEvent
{
    void getId(out Guid eventId);

    void getData([In] IntPtr buffer, [In, Out] ref ulong dataSize);
}
