using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DorlaTor.Core.Updater;

/// <summary>
/// Where a downgrade keeps its work: the export, the staged binaries and its state files live in a
/// machine-wide folder beside (not inside) the product's ProgramData folder, so the uninstall of the
/// newer version leaves them for the older one.
/// </summary>
public static class DowngradeConstants
{
    /// <summary>
    /// The first release under a product name other than "Zenrora": a downgrade of such a build to
    /// an older version goes back to the "Zenrora" product. The release this source carries.
    /// </summary>
    public static readonly Version FIRST_REBRANDED_VERSION = new Version(13, 3, 1);

    public static string GetWorkingDirectory(string productName)
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), productName + ".Downgrade");
    }

    /// <summary>
    /// Creates the working directory writable by the administrators and the system only, the
    /// protection <see cref="VerifyProtected"/> asks of it.
    /// </summary>
    public static string EnsureWorkingDirectory(string productName)
    {
        var directory = GetWorkingDirectory(productName);
        Directory.CreateDirectory(directory);
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(directory, File.GetUnixFileMode(directory) & ~(UnixFileMode.GroupWrite | UnixFileMode.OtherWrite));
            return directory;
        }

        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(true, false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
        {
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        }

        new DirectoryInfo(directory).SetAccessControl(security);
        return directory;
    }

    public static string GetExportPath(string productName)
    {
        return Path.Combine(GetWorkingDirectory(productName), "export.dat");
    }

    public static string GetStagedUpdaterPath(string productName)
    {
        return Path.Combine(GetWorkingDirectory(productName), LegacyProductName.UPDATER_FILE);
    }

    /// <summary>The target package's installer, staged to resume the downgrade after the reboot.</summary>
    public static string GetStagedResumeInstallerPath(string productName)
    {
        return Path.Combine(GetWorkingDirectory(productName), Path.GetFileName(DorlaTorProcess.ProductInstallerExePath));
    }

    public static string GetStagedContentZipPath(string productName)
    {
        return Path.Combine(GetWorkingDirectory(productName), "content.zip");
    }

    /// <summary>Name of the boot task that resumes the product's downgrade.</summary>
    public static string GetBootTaskName(string productName)
    {
        return productName + " Downgrade Resume";
    }

    /// <summary>
    /// Throws when other users than the administrators and the system can write into the directory,
    /// so a file planted there is never restored. Off Windows: when the group or others may write.
    /// </summary>
    public static void VerifyProtected(string directory)
    {
        if (!Directory.Exists(directory))
        {
            throw new DirectoryNotFoundException("Downgrade directory '" + directory + "' does not exist");
        }

        if (!OperatingSystem.IsWindows())
        {
            var mode = File.GetUnixFileMode(directory);
            if ((mode & (UnixFileMode.GroupWrite | UnixFileMode.OtherWrite)) != 0)
            {
                throw new UnauthorizedAccessException("Downgrade directory '" + directory + "' is writable by other users");
            }

            return;
        }

        var trusted = new[]
        {
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            new SecurityIdentifier("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464") // TrustedInstaller
        };
        const FileSystemRights writeRights = FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.Delete
            | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
        var rules = new DirectoryInfo(directory).GetAccessControl().GetAccessRules(true, true, typeof(SecurityIdentifier));
        foreach (FileSystemAccessRule rule in rules)
        {
            if (rule.AccessControlType == AccessControlType.Allow && (rule.FileSystemRights & writeRights) != 0
                && !trusted.Contains((SecurityIdentifier)rule.IdentityReference))
            {
                throw new UnauthorizedAccessException("Downgrade directory '" + directory + "' is writable by " + rule.IdentityReference);
            }
        }
    }
}
