/*
 * IUnknown-only COM sink that receives DPC events one at a time as IDpcEvent objects.
 */
using System.Runtime.InteropServices;
using DpcEventModels;

namespace Events.DpcCallbacks;

[ComImport]
[ComVisible(true)]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("44504365-696E-7466-4576-656E74733B3B")]
public interface IDpcEventSink
{
    void ReceiveEvent([In] IDpcEvent dpcEvent);
}
