/*
 * Exposes machine and installation identifiers by forwarding each public method to one export of a
 * native library in the application directory. The library is loaded once, when the class is first
 * used. Each export returns a BSTR that the marshaler turns into a managed string. Only the CPU
 * identifier is checked, and an empty result is logged rather than rejected.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using App.Identity;
using NLog;

namespace App.Hardware;

public partial class HardwareIdProvider : HardwareIdentityProvider
{
    private const string NativeLibraryName = "SysIdUtils.dll";

    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// The library is loaded from its absolute base-directory path during static initialization. If
    /// the file is missing, the load throws, and first use of the class fails with a
    /// TypeInitializationException.
    /// </summary>
    private static readonly nint NativeLibraryHandle =
        System.Runtime.InteropServices.NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, NativeLibraryName));

    /// <summary>
    /// With a BStr return, the marshaler copies the native string and frees the BSTR, so callers
    /// receive an ordinary managed string.
    /// </summary>
    [DllImport(NativeLibraryName, EntryPoint = "GenerateInstallationId", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.ApplicationDirectory)]
    [return: MarshalAs(UnmanagedType.BStr)]
    private static extern string NativeGenerateInstallationId();

    [DllImport(NativeLibraryName, EntryPoint = "GetX64CpuId", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.ApplicationDirectory)]
    [return: MarshalAs(UnmanagedType.BStr)]
    private static extern string NativeGetX64CpuId();

    [DllImport(NativeLibraryName, EntryPoint = "GetSystemUUID", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.ApplicationDirectory)]
    [return: MarshalAs(UnmanagedType.BStr)]
    private static extern string NativeGetSystemUuid();

    [DllImport(NativeLibraryName, EntryPoint = "GetBaseboardSerialNumber", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.ApplicationDirectory)]
    [return: MarshalAs(UnmanagedType.BStr)]
    private static extern string NativeGetBaseboardSerialNumber();

    [DllImport(NativeLibraryName, EntryPoint = "GetBiosSerialNumber", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.ApplicationDirectory)]
    [return: MarshalAs(UnmanagedType.BStr)]
    private static extern string NativeGetBiosSerialNumber();

    public string GetInstallationId()
    {
        return NativeGenerateInstallationId();
    }

    public string GetCpuId()
    {
        var cpuId = NativeGetX64CpuId();
        // A null or empty value is logged as an error but still returned, so callers must handle a
        // missing CPU ID themselves.
        if (string.IsNullOrEmpty(cpuId))
        {
            Log.Error("X64 CPU ID is empty");
        }

        return cpuId;
    }

    public string GetUuid()
    {
        return NativeGetSystemUuid();
    }

    public string GetBaseboardSerial()
    {
        return NativeGetBaseboardSerialNumber();
    }

    public string GetBiosSerial()
    {
        return NativeGetBiosSerialNumber();
    }
}
