/*
 * Declares an IUnknown-based COM sink whose single method receives a string marshalled as a
 * null-terminated UTF-16 pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace ComStringBridge
{
    [ComImport]
    [Guid("F1E2D3C4-B5A6-4798-8190-A2B3C4D5E6F7")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IComStringSink
    {
        void Submit([MarshalAs(UnmanagedType.LPWStr)] string lpExecutable);
    }
}
