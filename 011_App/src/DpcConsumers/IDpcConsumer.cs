using System.Runtime.InteropServices;

namespace DpcConsumers;

/// <summary>
/// The consumer the DPC library is initialised with: it asks for the consumer's name through
/// GetName (a null buffer or too small a size gets the needed size back). The native side's IID
/// is not in this source, so none is given here.
/// </summary>
[ComVisible(true)]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IDpcConsumer
{
    void GetName([In] nint buffer, [In, Out, MarshalAs(UnmanagedType.U8)] ref ulong bufferSize);
}
