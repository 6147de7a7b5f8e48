/*
 * Maps a processor architecture to the registry path where the .NET desktop runtime records its
 * installed versions for that architecture. Only Arm64 selects its own key; every other
 * architecture, including x86, gets the x64 path.
 */
using System.Runtime.InteropServices;

namespace DorlaTor.Core.Updater;

public static class DesktopRuntimeKeys
{
    public const string DESKTOP_RUNTIME_KEY_X64 =
        @"SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App";
    public const string DESKTOP_RUNTIME_KEY_ARM64 =
        @"SOFTWARE\dotnet\Setup\InstalledVersions\arm64\sharedfx\Microsoft.WindowsDesktop.App";

    public static string Resolve(Architecture arch)
    {
        if (arch == Architecture.Arm64)
        {
            return DESKTOP_RUNTIME_KEY_ARM64;
        }

        return DESKTOP_RUNTIME_KEY_X64;
    }
}
