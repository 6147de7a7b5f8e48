/*
 * Declares a COM callback interface, bound by its GUID and derived from IUnknown, that receives a
 * target and flags.
 */
using System.Runtime.InteropServices;

namespace ComCallbacks {
    
    [ComImport]
    [Guid("15E23266-797F-4DB8-B660-3ED1E87E4F19")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IFileRequestHandler {
        /// <summary>
        /// The target arrives as a null-terminated UTF-16 string pointer.
        /// </summary>
        void Navigate(
          [MarshalAs(UnmanagedType.LPWStr)] string target,
           uint flags);
    }
}
