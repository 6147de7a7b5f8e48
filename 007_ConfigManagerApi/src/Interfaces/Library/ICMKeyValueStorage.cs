using System;
using System.Runtime.InteropServices;
using ConfigManagerApi.Constants;

namespace ConfigManagerApi.Interfaces.Library
{
    /// <summary>
    /// The library's offline secure storage: string values by key within a domain.
    /// getValue uses the size-query convention: a null buffer returns the required size in bufferSize.
    /// </summary>
    [ComImport]
    [ComVisible(true)]
    [Guid("434D696E-7466-4B56-5374-6F7261676500")] // "CMinftKVStorage"
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICMKeyValueStorage
    {
        void setValue([In] CMKeyValueDomain domain, [In, MarshalAs(UnmanagedType.LPWStr)] string key, [In, MarshalAs(UnmanagedType.LPWStr)] string value);

        void getValue([In] CMKeyValueDomain domain, [In, MarshalAs(UnmanagedType.LPWStr)] string key, [In] IntPtr buffer, [In, Out, MarshalAs(UnmanagedType.U8)] ref ulong bufferSize);

        void deleteValue([In] CMKeyValueDomain domain, [In, MarshalAs(UnmanagedType.LPWStr)] string key);

        void clearDomain([In] CMKeyValueDomain domain);
    }
}
