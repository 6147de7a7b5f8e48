using System;
using System.Runtime.InteropServices;

namespace sdpv2.api.interfaces
{
    /// <summary>
    /// Interface to get name of the consumer to the loaded library.
    /// </summary>
    [ComImport]
    [Guid("53445076-3269-6E74-6610-50E3EF2F9F07")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface ISdpV2Consumer
    {
        /// <summary>
        /// Uses the host-buffer convention seen in getEventData: bufferSize is passed in and can be
        /// written back by the library.
        /// </summary>
        void getName([In] IntPtr buffer, [In, Out, MarshalAs(UnmanagedType.U8)] ref ulong bufferSize);
    }
}
