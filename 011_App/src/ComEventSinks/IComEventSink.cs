/*
 * Declares an IUnknown-based COM sink whose single method takes a ComEventArgs value as input.
 */
using System.Runtime.InteropServices;

namespace ComEventSinks
{
    [ComImport]
    [Guid("44504365-696E-7466-4576-656E74733B3B")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IComEventSink
    {
        void PostEvent([In] ComEventArgs pSubscriberSID);
    }
}
