using System;
using System.Runtime.InteropServices;

namespace Zenrora.WireGuard.API.Native;

/// <summary>
/// Blittable single-field match for the native 64-bit NET_LUID.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NetLuid
{
    public ulong Value;
}

/// <summary>
/// Bit 4 is left unused; these values have to match the driver's peer flag bits exactly.
/// </summary>
internal enum WgPeerFlags : uint
{
    HasPublicKey      = 1u << 0,
    HasPresharedKey   = 1u << 1,
    HasPersistentKeepalive = 1u << 2,
    HasEndpoint       = 1u << 3,
    ReplaceAllowedIps = 1u << 5,
    RemoveMe          = 1u << 6,
}

[Flags]
internal enum WgInterfaceFlags : uint
{
    None        = 0,
    HasPublicKey = 1u << 0,
    HasPrivateKey = 1u << 1,
    HasListenPort = 1u << 2,
    ReplacePeers = 1u << 3,
}

/// <summary>
/// Native-side logger callback. Signature mirrors <c>WIREGUARD_LOGGER_CALLBACK</c>
/// in <c>wireguard.h</c>: the DLL invokes this from its own worker threads, passing:
/// <list type="bullet">
/// <item><description>the log priority as a <c>DWORD</c>,</description></item>
/// <item><description>the FILETIME timestamp at the moment the line was emitted,</description></item>
/// <item><description>the message as a null-terminated UTF-16 string.</description></item>
/// </list>
/// The delegate is held via a <see cref="System.Runtime.InteropServices.GCHandle"/>
/// for the lifetime of the <see cref="WireGuardAPI"/> instance so the GC cannot
/// reclaim the callback while the native DLL holds a reference to it.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
internal delegate void WireGuardLoggerCallback(
    uint level,
    ulong timestamp,
    [MarshalAs(UnmanagedType.LPWStr)] string message);

[UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode, SetLastError = true)]
internal delegate IntPtr WireGuardCreateAdapter(
    [MarshalAs(UnmanagedType.LPWStr)] string name,
    [MarshalAs(UnmanagedType.LPWStr)] string tunnelType,
    IntPtr requestedGuid);

[UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode, SetLastError = true)]
internal delegate IntPtr WireGuardOpenAdapter([MarshalAs(UnmanagedType.LPWStr)] string name);

[UnmanagedFunctionPointer(CallingConvention.Winapi)]
internal delegate void WireGuardCloseAdapter(IntPtr adapter);

[UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode, SetLastError = true)]
[return: MarshalAs(UnmanagedType.Bool)]
internal delegate bool WireGuardRemoveAdapter([MarshalAs(UnmanagedType.LPWStr)] string name);

[UnmanagedFunctionPointer(CallingConvention.Winapi)]
internal delegate void WireGuardGetAdapterLUID(IntPtr adapter, out NetLuid luid);

[UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
[return: MarshalAs(UnmanagedType.Bool)]
internal delegate bool WireGuardSetConfiguration(IntPtr adapter, IntPtr config, uint bytes);

[UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
[return: MarshalAs(UnmanagedType.Bool)]
internal delegate bool WireGuardGetConfiguration(IntPtr adapter, IntPtr config, ref uint bytes);

[UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
[return: MarshalAs(UnmanagedType.Bool)]
internal delegate bool WireGuardSetAdapterState(IntPtr adapter, uint state);

[UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
[return: MarshalAs(UnmanagedType.Bool)]
internal delegate bool WireGuardGetAdapterState(IntPtr adapter, out uint state);

[UnmanagedFunctionPointer(CallingConvention.Winapi)]
internal delegate void WireGuardSetLogger(IntPtr logger);

[UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
[return: MarshalAs(UnmanagedType.Bool)]
internal delegate bool WireGuardSetAdapterLogging(IntPtr adapter, uint loggingState);

[UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
internal delegate uint WireGuardGetRunningDriverVersion();

[UnmanagedFunctionPointer(CallingConvention.Winapi, SetLastError = true)]
[return: MarshalAs(UnmanagedType.Bool)]
internal delegate bool WireGuardDeleteDriver();
