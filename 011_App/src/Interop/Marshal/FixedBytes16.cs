/*
 * Holds a byte array that the marshaller copies inline as exactly 16 bytes.
 */
using System.Runtime.InteropServices;

namespace Interop.Marshal
{
    internal struct FixedBytes16
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] bytes;
    }
}
