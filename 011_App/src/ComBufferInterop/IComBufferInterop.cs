/*
 * Declares a COM interface bound to a fixed GUID and based directly on IUnknown, so its member
 * order fixes the vtable layout.
 */
using System;
using System.Runtime.InteropServices;

namespace ComBufferInterop
{
    [ComImport]
    [Guid("85576441-1F43-4E72-B53F-8A87B3562166")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IComBufferInterop
    {
        /// <summary>
        /// The length travels by reference both ways, so the callee can read and update it
        /// alongside the unmanaged pointer.
        /// </summary>
        void FillBuffer([In, Out] ref uint lenInBytes, IntPtr encClientChallenge);

        void Flush();

        void Reset();
    };
}
