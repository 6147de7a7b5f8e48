/*
 * Declares an IUnknown-based COM interface that posts a message, marshalled as a wide-character
 * string, with an unsigned code.
 */
using System.Runtime.InteropServices;

namespace ComMessaging
{
    [ComImport]
    [ComVisible(true)]
    [Guid("15E23266-797F-4DB8-B660-3ED1E87E4F19")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IComMessenger
    {
        void PostMessage([MarshalAs(UnmanagedType.LPWStr)] string message, uint code);
    }
}
