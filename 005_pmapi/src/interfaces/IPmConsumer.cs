using System;
using System.Runtime.InteropServices;

namespace pm.api.interfaces
{
    /// <summary>
    /// Identifies a consumer of a PM Library by its name.
    /// </summary>
    /// <remarks>
    /// The PM Library calls getName to retrieve the consumer name. Callers may first pass a null buffer
    /// to obtain the required size, then call again with a buffer of sufficient size.
    /// </remarks>
    [
        ComImport,
        ComVisible(true),
        Guid("504D6569-6E74-6643-6F6E-73756D3A3A01"),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown)
    ]
    public interface IPmConsumer
    {
        /// <summary>
        /// Retrieves the unique name associated with the current instance.
        /// </summary>
        /// <param name="buffer">If not null, which buffer to put the name. If null, the name is not returned.</param>
        /// <param name="bufferSize">On Entry, contains the size of the buffer. On a successful return, contains the number of characters in the name, including the terminating NULL character.</param>
        void getName(
            [In] IntPtr buffer,
            [In, Out, MarshalAs(UnmanagedType.U8)] ref ulong bufferSize);
    }
}
