/*
 * Maps a 28-byte native record. Its first 8 bytes match NativeHeader (Kind, Reserved, Flags at
 * offsets 0, 2, 4), followed by a payload and a 32-bit length.
 */
using System.Runtime.InteropServices;

namespace NativeStructs {
    
    [StructLayout(LayoutKind.Explicit, Size = 28)]
    internal struct NativeRecord {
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
        /// The offsets leave 16 bytes for Payload before Length starts at offset 24.
        /// </summary>
        [FieldOffset(8)]
        public n9UoYpIILaButQSjDnLQ.NativeBuffer Payload;
        [FieldOffset(24)]
        [MarshalAs(UnmanagedType.U4)]
        public uint Length;
    }
}
