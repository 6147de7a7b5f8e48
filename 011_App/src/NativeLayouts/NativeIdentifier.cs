using System.Runtime.InteropServices;

namespace NativeLayouts
{
    /// <summary>
    /// The 16-byte identifier that NativeLayouts.NativeRecord holds at bytes 8 through 23.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct NativeIdentifier
    {
    }
}
