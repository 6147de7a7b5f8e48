/*
 * Overlays a value block and a record on the same 28 bytes, so writing either field changes what
 * the other reads.
 */
using System.Runtime.InteropServices;

namespace Interop.Layouts
{
    [StructLayout(LayoutKind.Explicit, Size = 28)]
    internal struct OverlappedValue
    {
        [FieldOffset(0)]
        public Payloads.ValueBlock valueField;
        [FieldOffset(0)]
        public Shapes.Record recordField;
    }

}
