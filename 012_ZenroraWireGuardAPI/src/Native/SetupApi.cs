using System;
using System.Runtime.InteropServices;

namespace Zenrora.WireGuard.API.Native;

/// <summary>
/// SetupAPI wrappers for driver lifecycle: the "W" variants (UTF-16) are used
/// to avoid the ANSI code-page conversion that breaks non-ASCII INF paths or
/// OEM INF names.
/// </summary>
internal static class SetupApi
{
    private const string SetupApiDll = "setupapi.dll";

    /// <summary>
    /// Null optional arguments and zero style and flags ask for a plain copy into the driver store,
    /// with no destination name returned.
    /// </summary>
    [DllImport(SetupApiDll, EntryPoint = "SetupCopyOEMInfW", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SetupCopyOemInf(
        string sourceInfFileName,
        IntPtr optionalSourcePath, uint copyStyle, uint copyFlags,
        IntPtr optionalDestinationPath, uint optionalDestinationPathSize,
        IntPtr requiredDestinationPathSize,
        IntPtr optionalDestinationName);

    [DllImport(SetupApiDll, EntryPoint = "SetupUninstallOEMInfW", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SetupUninstallOemInf(
        string infFileName,
        uint flags,
        IntPtr reserved);
}
