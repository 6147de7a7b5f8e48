using System;
using System.Runtime.InteropServices;

namespace sdpv2.api.interfaces
{
    /// <summary>
    /// Interface to read and write key-value pairs, which can be used to store various settings or configurations.
    /// </summary>
    [ComImport]
    [Guid("53445076-3269-6E74-6610-50E3EF2F9F01")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface ISdpV2KeyValueStorage
    {
        /// <summary>
        /// Reads the value of the given key into host allocated memory. Caller can pass the size of
        /// the buffer and library returns the size of the required memory block in bufferSize
        /// argument. Caller will have to allocate sufficient amount of data before making the call.
        /// </summary>
        /// <param name="valueName">the key name, which needs to be read.</param>
        /// <param name="buffer">the host allocated buffer into which library should write the value
        /// of the required key.</param>
        /// <param name="bufferSize">must contain the size of the buffer, if the
        /// provided buffer is insufficient to contain the value, library sets this parameter to
        /// the required buffer size.</param>
        void getValue([In, MarshalAs(UnmanagedType.LPStr)] string valueName, [In] IntPtr buffer, [In, Out, MarshalAs(UnmanagedType.U8)] ref ulong bufferSize);

        /// <summary>
        /// Sets the value for a given key.
        /// </summary>
        /// <param name="valueName">the key name, for which the value needs to be set.</param>
        /// <param name="buffer">data buffer, which needs to be consumed by library.</param>
        /// <param name="bufferSize">the buffer site.</param>
        void setValue([In, MarshalAs(UnmanagedType.LPStr)] string valueName, [In] IntPtr buffer, [In, MarshalAs(UnmanagedType.U8)] ulong bufferSize);
    }
}
