/*
 * Declares a COM interface reached through IUnknown rather than IDispatch, through which managed
 * code sends a command to a COM object as an operation kind plus one string argument.
 */
using System;
using ComInterop;

namespace ComInterop;

[System.Runtime.InteropServices.ComVisible(true)]
[System.Runtime.InteropServices.Guid("50726F74-4D6F-6E49-6E74-668B77F10BD4")]
[System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
[System.Runtime.InteropServices.ComImport()]
public interface IComCommand
{
    /// <summary>
    /// The operation crosses as a 4-byte unsigned value and the argument as a null-terminated
    /// UTF-16 string pointer.
    /// </summary>
    void SendCommand([System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] ComOperationKind operation, [System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string argument);
}
