/*
 * Declares a COM interface with a fixed IID for registering a named data receiver and
 * unregistering it, each with optional options.
 */
using System.Runtime.InteropServices;

namespace ComInterop
{
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    [Guid("15952F3C-45B9-4C98-A639-C2EF01D51CAD")]
    public interface IComRegistrar
    {
        /// <summary>
        /// The cookie is passed by reference in both directions, so the callee may read it and
        /// replace it.
        /// </summary>
        void Register(
            [In] [MarshalAs(UnmanagedType.LPWStr)] string name,
            [In] [MarshalAs(UnmanagedType.Interface)] IComDataReceiver receiver,
            [In] [Optional] [MarshalAs(UnmanagedType.Interface)] IComOptionsHolder options,
            [In] [Out] [Optional] ref nint cookie);

        void Unregister(
            [In] [Optional] [MarshalAs(UnmanagedType.Interface)] IComOptionsHolder options);
    }
}
