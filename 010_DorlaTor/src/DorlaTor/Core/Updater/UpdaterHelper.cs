using System.IO;
using System.Linq;

namespace DorlaTor.Core.Updater;

/// <summary>Environment checks of the updater.</summary>
public static class UpdaterHelper
{
    /// <summary>
    /// True when the installation drive has room for the extracted update's files (paths relative
    /// to the ExtractedUpdate folder; missing ones count as empty).
    /// </summary>
    public static bool IsDiskSpaceEnough(out ulong availableBytes, out ulong requiredBytes, string[] files)
    {
        var extractedDirectory = DorlaTorProcess.GetExtractedUpdateDirectory();
        requiredBytes = (ulong)(files ?? new string[0])
            .Select(file => new FileInfo(Path.Combine(extractedDirectory, file)))
            .Where(info => info.Exists)
            .Sum(info => info.Length);
        var root = Path.GetPathRoot(DorlaTorProcess.GetInstallationDirectory() ?? DorlaTorProcess.ExeDir);
        availableBytes = (ulong)new DriveInfo(root).AvailableFreeSpace;
        return availableBytes >= requiredBytes;
    }
}
