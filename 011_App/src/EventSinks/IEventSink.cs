/*
 * IUnknown-based COM interface through which an IDpcEvent payload reaches HandleEvent.
 */
using System.Runtime.InteropServices;

namespace EventSinks;

[ComImport]
[Guid("44504365-696E-7466-4576-656E74733B3B")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComVisible(true)]
public interface IEventSink
{
    void HandleEvent([In] DpcEventModels.IDpcEvent payload);
}
