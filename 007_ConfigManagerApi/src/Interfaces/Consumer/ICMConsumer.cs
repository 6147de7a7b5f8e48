/*
 * COM interface through which native code asks a consumer for its name, using a caller buffer and
 * an in-out size pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace ConfigManagerApi.Interfaces.Consumer
{
    [ComImport]
    [ComVisible(true)]
    [Guid("434D696E-7466-436F-6E73-756D00000000")] // "CMinftConsumer"
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICMConsumer
    {
        void getName([In] IntPtr buffer, [In, Out] IntPtr bufferSize);
    }
}
