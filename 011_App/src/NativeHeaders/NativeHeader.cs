/*
 * Maps a 16-byte native header with fixed offsets: two 16-bit values, a 32-bit flag word, then an
 * 8-byte inline array.
 */
using System.Runtime.InteropServices;

namespace NativeHeaders {
    
    [StructLayout(LayoutKind.Explicit)]
    internal struct NativeHeader {
        [FieldOffset(0)]
        [MarshalAs(UnmanagedType.U2)]
        public ushort Kind;
        [FieldOffset(2)]
        [MarshalAs(UnmanagedType.U2)]
        public ushort Reserved;
        [FieldOffset(4)]
        [MarshalAs(UnmanagedType.U4)]
        public uint Flags;
        /// <summary>
        /// ByValArray copies Data inline as exactly 8 bytes at offsets 8 to 15.
        /// </summary>
        [FieldOffset(8)]
        [MarshalAs(UnmanagedType.ByValArray, SizeConst=8)]
        public byte[] Data;
    }
}
