using System.Runtime.InteropServices;

namespace Firefly
{
    /// <summary>
    /// The event callback the native library calls with one JSON event. The native side's IID is
    /// not in this source, so none is given here.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IFireflyHost
    {
        void ReceiveEvent([In][MarshalAs(UnmanagedType.LPStr)] string eventJson);
    }
}
