namespace WireGuardInterop
{
    /// <summary>
    /// Flags word of the native interface record (WireGuardLibrary.Adapter.NativeInterface). Only its
    /// 32-bit width is used here: no flag is read or set in this part.
    /// </summary>
    internal enum InterfaceFlags : uint
    {
    }

    /// <summary>
    /// Flags word of the native peer record (WireGuardLibrary.Adapter.NativePeer). Only its 32-bit
    /// width is used here: no flag is read or set in this part.
    /// </summary>
    internal enum PeerFlags : uint
    {
    }
}
