/*
 * Places Primary and Alternate at offset zero in a 28-byte struct, so writing one changes what the
 * other reads.
 */
using System.Data.SqlTypes;
using System.Runtime.InteropServices;
using App.Unions;
namespace App.Layouts {
#pragma warning disable CS0649
[StructLayout(LayoutKind.Explicit, Size = 28)]
struct FieldOverlay
{
#pragma warning restore CS0649
    [FieldOffset(0)]
    public CharArrayUnion Primary;
    [FieldOffset(0)]
    public IntArrayUnion Alternate;
}
}
