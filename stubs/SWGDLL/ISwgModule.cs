// Stand-in for SWGDLL, the COM interop of the secure-web-gateway engine (see SWGDLL.csproj): only the
// interface the agent queries from the native module (its COM identity is not known here, so it
// carries none). Nothing implements it here.
using System;
using System.Runtime.InteropServices;

namespace SWGDLL
{
    /// <summary>
    /// The engine's commands: each takes the JSON parameters and the status callback, and writes back
    /// an operation handle.
    /// </summary>
    public interface ISwgModule
    {
        void Connect([MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [MarshalAs(UnmanagedType.FunctionPtr)] Delegate statusCallback, ref IntPtr handle);

        void Disconnect([MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [MarshalAs(UnmanagedType.FunctionPtr)] Delegate statusCallback, ref IntPtr handle);

        void Start([MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [MarshalAs(UnmanagedType.FunctionPtr)] Delegate statusCallback, ref IntPtr handle);

        void stop([MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [MarshalAs(UnmanagedType.FunctionPtr)] Delegate statusCallback, ref IntPtr handle);

        void Pause([MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [MarshalAs(UnmanagedType.FunctionPtr)] Delegate statusCallback, ref IntPtr handle);
    }
}
