/*
 * COM interface that starts the native library with a single UTF-16 parameter string and shuts it
 * down again.
 */
using System;
using System.Runtime.InteropServices;

namespace ConfigManagerApi.Interfaces.Library
{
    [ComImport]
    [ComVisible(true)]
    [Guid("434D696E-7466-4C69-6272-617279000000")] // "CMinftLibrary"
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICMLibrary
    {
        void initialize(
            [In, MarshalAs(UnmanagedType.LPWStr)] string parameters
        );

        void uninitialize();
    }
}
