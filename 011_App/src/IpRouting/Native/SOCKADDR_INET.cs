using System.Runtime.InteropServices;

namespace IpRouting.Native
{
    /// <summary>
    /// The native SOCKADDR_INET union (28 bytes) as IpForwardNative's route rows carry it; no
    /// field of it is read, so only its size is given.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 28)]
    internal struct SOCKADDR_INET
    {
    }
}
