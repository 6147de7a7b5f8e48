using System;
using System.Runtime.InteropServices;

namespace ComInterop
{
    /// <summary>
    /// The GUID and IUnknown layout must match the native definition exactly or COM casts fail.
    /// </summary>
    [ComVisible(true), ComImport, Guid("8968874E-E463-46A5-A124-03202140B4BA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IComNotifier {
        void Advise([MarshalAs(UnmanagedType.Interface), In] ComModels.ComDataObject dataObject);
        void Unadvise();
    }
}
