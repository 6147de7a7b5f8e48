/*
 * Declares an IUnknown-based COM interface for starting and stopping installation verification on
 * a native object, passing strings as wide-character pointers.
 */
using System.Runtime.InteropServices;

namespace ComInterop
{
    [ComImport]
    [ComVisible(true)]
    [Guid("15952F3C-45B9-4C98-A639-C2EF01D51CAD")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IInstallationVerification
    {
        /// <summary>
        /// installMoniker is passed by reference, so the callee can read and replace the pointer
        /// value.
        /// </summary>
        void OpenWindow([In][MarshalAs(UnmanagedType.LPWStr)] string productCode, [In][MarshalAs(UnmanagedType.Interface)] ComObjectHandle listener, [In][Optional][MarshalAs(UnmanagedType.Interface)] ComCallbackSink listenerAsync, [In][Out][Optional] ref nint installMoniker);
        void StopInstallVerification([In][Optional][MarshalAs(UnmanagedType.Interface)] ComCallbackSink relayListener);
    }
}
