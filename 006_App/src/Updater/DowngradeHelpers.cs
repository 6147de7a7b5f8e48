using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Updater;
using NLog;

// The helpers the downgrade, roll-back and rebranding steps of the core call and that stand
// nowhere, written from those calls: each holds only what its callers use. The hidden-string
// accessors keep the scrambled names the calls give them.
namespace Updater
{
    /// <summary>The files of a downgrade in the product's downgrade working directory.</summary>
    internal static class DowngradeWorkFiles
    {
        /// <summary>The package staged for the downgrade (content.zip).</summary>
        internal static string GetStagedContentZipPath(string productName) => DowngradeConstants.GetStagedContentZipPath(productName);

        /// <summary>The updater staged for the downgrade.</summary>
        internal static string GetStagedUpdaterPath(string productName) => DowngradeConstants.GetStagedUpdaterPath(productName);

        /// <summary>A file of the running build, beside this updater.</summary>
        internal static string GetRunningBuildFilePath(string fileName) => Path.Combine(DorlaTorProcess.ExeDir, fileName);

        /// <summary>The running build's service executable.</summary>
        internal static string GetRunningServicePath(string productName) => Path.Combine(DorlaTorProcess.ExeDir, productName + DorlaTorProcess.ServiceSuffixWithExtension);

        /// <summary>The folder a re-install restores from.</summary>
        internal static string GetWorkingDirectory(string productName) => DowngradeConstants.GetWorkingDirectory(productName);

        /// <summary>Files are waiting for a reboot to be renamed or deleted (Windows registry).</summary>
        internal static bool HasPendingFileRenames(string productName)
        {
            return RegistryManager.ValueExists(@"SYSTEM\CurrentControlSet\Control\Session Manager", "PendingFileRenameOperations");
        }

        /// <summary>The staged updater, copied aside by the rescue hook.</summary>
        internal static string GetRescueUpdaterSource(string productName) => GetStagedUpdaterPath(productName);

        internal static string GetRescueUpdaterPath(string productName) => Path.Combine(GetRescueDirectory(productName), Path.GetFileName(GetStagedUpdaterPath(productName)));

        /// <summary>The staged package, copied aside by the rescue hook.</summary>
        internal static string GetRescuePackageSource(string productName) => GetStagedContentZipPath(productName);

        internal static string GetRescuePackagePath(string productName) => Path.Combine(GetRescueDirectory(productName), Path.GetFileName(GetStagedContentZipPath(productName)));

        private static string GetRescueDirectory(string productName) => Path.Combine(DowngradeConstants.GetWorkingDirectory(productName), "Rescue");
    }

    /// <summary>
    /// Reports that a re-install waits for a restart. Its callers save the marker, arm the boot hook
    /// and return RestartNeeded themselves, and nothing reads an effect of these calls: they log.
    /// </summary>
    internal static class DowngradeRestartReport
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        internal static void ReportAwaitingReboot(string productName) => Log.Info($"{productName}: the re-install runs from the boot hook after a restart");

        internal static void ReportAwaitingBinary(string productName) => Log.Info($"{productName}: the re-install package is in place; a restart finishes it");
    }

    /// <summary>The running build: its product name and version.</summary>
    internal class RunningBuild
    {
        internal static RunningBuild Current() => new RunningBuild();

        internal string GetProductName() => DorlaTorProcess.BuiltProductName;

        internal string GetVersion() => Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
    }

    internal enum RepositoryLocation
    {
        WorkFolder
    }

    internal interface IReinstallSource
    {
        void UseLocation(RepositoryLocation location);
    }

    /// <summary>
    /// Where the re-install of the running build's version takes its files from. Nothing reads a
    /// location or file of it (the marker the core logs after building it is not handed to it, and
    /// the step that follows runs on ILifecycleService), so it logs the location.
    /// </summary>
    internal class ReinstallSource : IReinstallSource
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private readonly string productName;
        private readonly string version;

        internal ReinstallSource(string productName, string version)
        {
            this.productName = productName;
            this.version = version;
        }

        public void UseLocation(RepositoryLocation location) => Log.Info($"Re-install of {productName} {version} from the {location}");
    }

    /// <summary>
    /// The named settings that reach the updater: the call-type settings of the running updater's
    /// parameters (NAME=value after the verb), handed on when the UpdateRunner is built.
    /// </summary>
    internal class CallTypeSettings
    {
        private static UpdaterParams current;

        internal static void Use(UpdaterParams updaterParams) => current = updaterParams;

        internal static CallTypeSettings Load(bool refresh) => new CallTypeSettings();

        internal CallTypeSettings Values() => this;

        /// <summary>The setting's value, or null when it is absent.</summary>
        internal string GetValue(string name) => current?.GetCallTypeSetting(name);

        /// <summary>
        /// The migration target of a re-install of another version: the export file that the product
        /// it brings back (TARGET_PRODUCT, else the built product) restores from when it starts.
        /// </summary>
        internal string GetMigrationTargetExportPath()
        {
            string product = GetValue("TARGET_PRODUCT");
            product = string.IsNullOrWhiteSpace(product) ? DorlaTorProcess.BuiltProductName : product;
            DowngradeConstants.EnsureWorkingDirectory(product);
            return DowngradeConstants.GetExportPath(product);
        }
    }

    /// <summary>What a downgrade or rebranding reports through the product's reason client.</summary>
    internal static class DowngradeTelemetry
    {
        internal static class DowngradeKind
        {
            internal const string Rebranding = "rebranding";
        }

        internal enum Reason
        {
            Rollback
        }

        /// <summary>A downgrade (no kind) and a rebranding are reported.</summary>
        internal static bool ShouldReport(string kind) => kind == null || string.Equals(kind, DowngradeKind.Rebranding, StringComparison.OrdinalIgnoreCase);

        /// <summary>The reason argument, when the reason client to run exists.</summary>
        internal static bool TryCreate(string productName, Reason reason, string process, out string reasonArgument)
        {
            reasonArgument = reason.ToString().ToLowerInvariant();
            return File.Exists(process.Trim('"'));
        }
    }

    /// <summary>The reason and the manager page a downgrade was started from, when the marker holds them.</summary>
    internal static class DowngradeOrigin
    {
        internal static bool TryGetReason(DowngradeState marker, out string reason)
        {
            reason = marker.Reason;
            return !string.IsNullOrEmpty(marker.PreDowngradeManagerUrl);
        }
    }

    /// <summary>Runs a backup executable on an export and lists the files it reports (one a line).</summary>
    internal static class ProductFilesBackupHelper
    {
        internal static IEnumerable<string> ListBackedUpFiles(string executable, string exportPath, string arguments)
        {
            ProcessExecutionDetails details = default;
            executable.TryExecute(new object[] { arguments, "\"" + exportPath + "\"" }, ref details);
            return (details.Output ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
    }

    /// <summary>The outcome of the backup check, logged.</summary>
    internal static class BackupCheckReport
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        internal static void Record(string name, bool result) => Log.Info($"Backup check {name}: {result}");
    }

    /// <summary>The unzipped update.</summary>
    internal static class UnzippedUpdate
    {
        internal static class Folder
        {
            internal static bool Exists() => Directory.Exists(DorlaTorProcess.GetExtractedUpdateDirectory());
        }
    }

    /// <summary>The updater of the unzipped update, or null when there is none.</summary>
    internal static class UnzippedUpdater
    {
        internal static string GetPathIfExists()
        {
            string path = DorlaTorProcess.GetExtractedUpdaterExePath();
            return File.Exists(path) ? path : null;
        }
    }

    /// <summary>The folder the migration helper is deployed under.</summary>
    internal static class MigrationHelperFolder
    {
        internal static string GetBaseDirectory() => Path.GetTempPath();
    }

    internal static class FolderTools
    {
        /// <summary>Removes a folder with what it holds.</summary>
        internal class FolderRemover
        {
            internal void DeleteWithContents(string path)
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
        }
    }

    internal static class ErrorCodeExtensions
    {
        internal static bool Succeeded(this DorlaTor.Core.Updater.ErrorCode code) => code == DorlaTor.Core.Updater.ErrorCode.Success;

        /// <summary>The control panel's sign-in the reason client passes on; no input of the updater carries one.</summary>
        internal static string GetControlPanelCredentials(this UpdaterParams updaterParams) => null;
    }

    /// <summary>
    /// Accessors of strings the code hides (an encoded string table that is not in the repository).
    /// They are not decoded and no text stands in their place: reading one throws, so the step that
    /// needs it fails there.
    /// </summary>
    internal static class HiddenString
    {
        internal static Exception NotDecoded() => new NotSupportedException("Hidden string table: not decoded");
    }

    internal static class RwxZPkH1t0
    {
        internal static string onwIDkObOz => throw HiddenString.NotDecoded();

        internal static string WAJInT3toE => throw HiddenString.NotDecoded();
    }

    internal static class qM0shAY5td
    {
        internal static string pQlvJ9ySgL => throw HiddenString.NotDecoded();

        internal static string YoBsGh9VAE => throw HiddenString.NotDecoded();
    }

    internal static class xeffmRTVh5
    {
        internal static string PeJZyUedMn => throw HiddenString.NotDecoded();
    }

    internal static class okrBamxeCA
    {
        internal static string D8wnpFvsSm => throw HiddenString.NotDecoded();

        internal static string L5fqvM0Wpf => throw HiddenString.NotDecoded();
    }

    internal static class HKwPclJO81
    {
        internal static string VNLNVMdTJE() => throw HiddenString.NotDecoded();
    }
}

namespace RegistryMigration
{
    /// <summary>A hidden-string accessor (see Updater.HiddenString): not decoded.</summary>
    internal static class vj0cbcAnuBZtwwPbEY
    {
        internal static string BtsRWY9FPe() => throw Updater.HiddenString.NotDecoded();
    }
}
