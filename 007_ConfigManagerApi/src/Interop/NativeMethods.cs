using System.Runtime.InteropServices;
using ConfigManagerApi.Interfaces.Consumer;
using ConfigManagerApi.Interfaces.Library;

namespace ConfigManagerApi.Interop
{
    /// <summary>
    /// Delegates to call the native library's exports
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// Returns a native error code as int; the caller checks it.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Error)]
        public delegate int cm_initializeLibrary([In][MarshalAs(UnmanagedType.Interface)] ICMConsumer libraryConsumer, [In][Out][MarshalAs(UnmanagedType.Interface)] ref ICMLibrary? cmLibrary);

        [return: MarshalAs(UnmanagedType.Error)]
        public delegate int cm_finalizeLibrary();
    }
}
