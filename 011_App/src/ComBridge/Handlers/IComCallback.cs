/*
 * COM registration contract. Register passes a UTF-16 name, an ISwgHost and an optional completion
 * callback, with a native-sized cookie passed by reference in both directions. Unregister takes
 * only the optional callback, not the cookie.
 */
using System.Runtime.InteropServices;
using CompletionCallbacks;
using SwgHosting;

namespace ComBridge.Handlers;

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("15952F3C-45B9-4C98-A639-C2EF01D51CAD")]
[ComVisible(true)]
public interface IComCallback
{
    void Register(
        [In] [MarshalAs(UnmanagedType.LPWStr)] string name,
        [In] [MarshalAs(UnmanagedType.Interface)] ISwgHost host,
        [In] [Optional] [MarshalAs(UnmanagedType.Interface)] ICompletionCallback callback,
        [In] [Out] [Optional] ref nint cookie);

    void Unregister([In] [Optional] [MarshalAs(UnmanagedType.Interface)] ICompletionCallback callback);
}
