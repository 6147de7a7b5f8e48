/*
 * COM interface that writes a configuration, identified by GUID, as a UTF-16 string. It reads a
 * configuration into a caller buffer whose size passes in and out as an unsigned 64-bit value.
 */
using System;
using System.Runtime.InteropServices;

namespace ConfigManagerApi.Interfaces.Library
{
    [ComImport]
    [ComVisible(true)]
    [Guid("434D696E-7466-4366-6744-617461000000")] // "CMINFT Cfg Data"
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICMConfigurationData
    {
        void updateConfiguration(
            [In] ref Guid configId,
            [In, MarshalAs(UnmanagedType.LPWStr)] string data
        );

        void getConfiguration(
            [In] ref Guid configId,
            [In] IntPtr buffer,
            [In, Out, MarshalAs(UnmanagedType.U8)] ref ulong bufferSize
        );
    }
}
