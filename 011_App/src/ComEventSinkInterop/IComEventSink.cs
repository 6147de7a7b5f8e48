using System.Runtime.InteropServices;
using DpcEvents;

namespace ComEventSinkInterop;


/// <summary>
/// COM callback contract; the fixed Guid must match the one the COM side uses, or the event sink
/// will not be found.
/// </summary>
[ComImport]
[ComVisible(true)]
[Guid("44504365-696E-7466-4576-656E74733B3B")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IComEventSink
{
    /// <summary>
    /// The event is passed in only; the sink gets no way to send a result back to the caller.
    /// </summary>
    void HandleComEvent([In] DpcEvent comEvent);
}
