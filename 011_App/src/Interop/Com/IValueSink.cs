/*
 * Declares a COM interface, reached through IUnknown, that receives a numeric id as a 32-bit
 * unsigned value and a string as a null-terminated UTF-16 pointer.
 */
using System;
using System.Runtime.InteropServices;


namespace Interop.Com
{
    [
     ComImport,
     Guid("522D63D9-1069-4EBD-89E5-944BD18E52D5"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
     ComVisible(true)
    ]
    public interface IValueSink
    {
        void SetValue([MarshalAs(UnmanagedType.U4)] uint id, [MarshalAs(UnmanagedType.LPWStr)] String value);
    }
}
