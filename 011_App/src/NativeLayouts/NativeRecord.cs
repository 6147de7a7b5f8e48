/*
 * Fixes a 28-byte native layout by explicit offsets: two 16-bit version halves, 32-bit flags, a
 * 16-byte identifier at byte 8, and a 32-bit length at byte 24.
 */
using System.Runtime.InteropServices;

namespace NativeLayouts;

[StructLayout(LayoutKind.Explicit, Size = 28)]
internal struct NativeRecord
{
    [FieldOffset(0)] [MarshalAs(UnmanagedType.U2)]
    public ushort MajorVersion;

    [FieldOffset(2)] [MarshalAs(UnmanagedType.U2)]
    public ushort MinorVersion;

    [FieldOffset(4)] [MarshalAs(UnmanagedType.U4)]
    public uint Flags;

    [FieldOffset(8)] public NativeIdentifier Identifier;

    [FieldOffset(24)] [MarshalAs(UnmanagedType.U4)]
    public uint Length;
}
