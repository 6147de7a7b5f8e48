/*
 * Declares an IUnknown-based COM interface that sends a command code, marshalled as an unsigned
 * 32-bit integer, with a wide-string payload.
 */
using System.Runtime.InteropServices;

namespace Interop.Legacy
{
    [Guid("44504365-696E-7466-4465-627567436238"), ComImport]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ILegacyComHost
    {
        void SendCommand([In][MarshalAs(UnmanagedType.U4)] LegacyCommandCode command, [In][MarshalAs(UnmanagedType.LPWStr)] string payload);
    }
}
