/*
 * Declares delegate signatures for the native library's initialize and finalize entry points,
 * which exchange a consumer for a library interface.
 */
using System.Runtime.InteropServices;
using pm.api.interfaces;

namespace pm.api.interop
{
    /// <summary>
    /// Delegates to call the native library API
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// The library reference is passed in/out by ref, so the native side can fill it in; the
        /// int result is an HRESULT.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Error)]
        public delegate int pm_initializeLibrary([In][MarshalAs(UnmanagedType.Interface)] IPmConsumer libraryConsumer,[In][Out][MarshalAs(UnmanagedType.Interface)] ref IPmLibrary pmLibrary);

        [return: MarshalAs(UnmanagedType.Error)]
        public delegate int pm_finalizeLibrary();
    }
}
