using System;
using System.Runtime.InteropServices;

namespace ConfigManagerApi.Interfaces.Library
{
    /// <summary>
    /// The library's identity: environment, tenant and user, and the values of the previous session.
    /// Getters use the size-query convention: a null buffer returns the required size in bufferSize.
    /// </summary>
    [ComImport]
    [ComVisible(true)]
    [Guid("434D696E-7466-4964-656E-746974790000")] // "CMinftIdentity"
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICMIdentity
    {
        void setEnvironment([In, MarshalAs(UnmanagedType.LPWStr)] string environment);

        void setTenantId([In, MarshalAs(UnmanagedType.LPWStr)] string tenantId);

        void setUserId([In, MarshalAs(UnmanagedType.LPWStr)] string userId);

        void getEnvironment([In] IntPtr buffer, [In, Out, MarshalAs(UnmanagedType.U8)] ref ulong bufferSize);

        void getTenantId([In] IntPtr buffer, [In, Out, MarshalAs(UnmanagedType.U8)] ref ulong bufferSize);

        void getUserId([In] IntPtr buffer, [In, Out, MarshalAs(UnmanagedType.U8)] ref ulong bufferSize);

        void getRecentEnvironment([In] IntPtr buffer, [In, Out, MarshalAs(UnmanagedType.U8)] ref ulong bufferSize);

        void getRecentTenantId([In] IntPtr buffer, [In, Out, MarshalAs(UnmanagedType.U8)] ref ulong bufferSize);

        void getRecentSid([In] IntPtr buffer, [In, Out, MarshalAs(UnmanagedType.U8)] ref ulong bufferSize);
    }
}
