/*
 * Maps a COM interface that opens a session by ANSI-string name into an in/out handle, and closes
 * it by that handle.
 */
using System;
using System.Runtime.InteropServices;

namespace ComSessions;

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComVisible(true)]
[Guid("483D2999-CFBB-4444-B5AA-0FB61EB9F23F")]
public interface IComSession
{
    void Open([MarshalAs(UnmanagedType.LPStr)] string name, IntPtr context, [In] [Out] ref IntPtr handle);

    void Close(IntPtr handle);
}
