/*
 * Decides, for one updater invocation, whether to do nothing, fail, or relaunch the other
 * product's updater. It goes by the running executable's name and directory, the first argument,
 * the target product and the target service's state. Resolve tries two cases in order: the legacy
 * updater in its default directory receiving a handover command, then the target product's updater
 * receiving a plain uninstall. Anything else is a noop, and NormalizeArguments rewrites the
 * argument list passed on to the target updater.
 */
using System;
using System.IO;
using System.Linq;
using DorlaTor.Core.Updater;
using DorlaTor.Core;
using UpdaterCommands;

namespace UpdaterLaunch;

/// <summary>
/// Decides whether an invocation of the legacy or the rebranded updater is handed over to
/// the other one.
/// </summary>
internal static class UpdaterLaunchResolver
{
    private const string LegacyProduct = "Zenrora";
    private const string LegacyUpdaterExe = "Zenrora.Updater.exe";
    private const string BeforeUninstallCommand = "/beforeuninstall";
    private const string UninstallCommand = "/uninstall";
    private const string CleanupCommand = "/cleanup";
    private const string BackupConfigPrefix = "/backupconfig:";
    private const string DowngradeToken = "DOWNGRADE=1";
    private const string RebrandToken = "REBRAND=1";
    private const string TargetProductPrefix = "TARGET_PRODUCT=";

    public static UpdaterCommand Resolve(string currentExeName, string assemblyDirectory, string targetProduct,
        string[] arguments, bool? isServiceRunning, string servicePath, string legacyPath)
    {
        // With no target product, or with the legacy product named as target, there is no
        // handover, and no argument is looked at.
        if (string.IsNullOrEmpty(targetProduct) || string.Equals(targetProduct, LegacyProduct, StringComparison.OrdinalIgnoreCase))
        {
            return UpdaterCommand.CreateNoop();
        }

        // An empty argument list yields an empty command, which matches neither case below.
        var command = arguments != null && arguments.Length != 0 ? arguments[0] : string.Empty;
        if (IsLegacyUpdaterInDefaultDirectory(currentExeName, assemblyDirectory) && IsHandoverCommand(command))
        {
            return ResolveFromLegacyUpdater(targetProduct, arguments, command, assemblyDirectory, isServiceRunning,
                servicePath, legacyPath);
        }

        if (IsTargetProductUpdater(currentExeName, targetProduct) && IsPlainUninstall(command, arguments))
        {
            return ResolveFromTargetUpdater(arguments, isServiceRunning, legacyPath);
        }

        return UpdaterCommand.CreateNoop();
    }

    /// <summary>
    /// Returns a copy unless the list is null or empty; null becomes an empty array.
    /// </summary>
    public static string[] NormalizeArguments(string[] arguments)
    {
        if (arguments == null || arguments.Length == 0)
        {
            return arguments ?? Array.Empty<string>();
        }

        var normalized = (string[])arguments.Clone();
        if (string.Equals(normalized[0], CleanupCommand, StringComparison.Ordinal))
        {
            normalized[0] = UninstallCommand;
        }

        // Example: ["/cleanup", "DOWNGRADE=1"] becomes ["/uninstall", "DOWNGRADE=1"], which now
        // needs a target product, so the legacy product's token is appended; any existing
        // TARGET_PRODUCT= argument prevents this.
        if (RequiresTargetProduct(normalized[0], normalized) && !HasTargetProduct(normalized))
        {
            var targetProduct = "TARGET_PRODUCT=Zenrora";
            normalized = normalized.Append(targetProduct).ToArray();
        }

        return normalized;
    }

    private static bool IsLegacyUpdaterInDefaultDirectory(string currentExeName, string assemblyDirectory)
    {
        if (string.IsNullOrEmpty(currentExeName) || string.IsNullOrEmpty(assemblyDirectory))
        {
            return false;
        }

        // Both directories go through GetFullPath and lose a trailing separator before the
        // case-insensitive compare, so a path with a trailing backslash matches one without.
        return string.Equals(currentExeName, LegacyUpdaterExe, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Path.GetFullPath(assemblyDirectory).TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(LegacyProductName.DefaultInstallDirectory).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsHandoverCommand(string command)
    {
        return command == BeforeUninstallCommand || command == UninstallCommand || command == CleanupCommand
            || command.StartsWith(BackupConfigPrefix, StringComparison.Ordinal);
    }

    private static bool RequiresTargetProduct(string command, string[] arguments)
    {
        // && binds tighter than ||, so this means any /backupconfig: command, or /uninstall
        // together with DOWNGRADE=1.
        return command.StartsWith(BackupConfigPrefix, StringComparison.Ordinal)
            || command == UninstallCommand && HasToken(arguments, DowngradeToken);
    }

    private static UpdaterCommand ResolveFromLegacyUpdater(string targetProduct, string[] arguments, string command,
        string assemblyDirectory, bool? isServiceRunning, string servicePath, string legacyPath)
    {
        // A null service state means the query failed, and that is reported as a failure rather
        // than guessed at.
        if (!isServiceRunning.HasValue)
        {
            return UpdaterCommand.CreateFailure(ErrorCode.Failed, "the rebranded service query failed");
        }

        if (isServiceRunning == false)
        {
            // When the target service is not running, only a cleanup issued from the directory
            // holding legacyPath is acted on. It relaunches the legacy updater from that same
            // directory, with /cleanup replaced by /uninstall.
            if (IsSameDirectory(assemblyDirectory, legacyPath))
            {
                if (command != CleanupCommand)
                {
                    return UpdaterCommand.CreateNoop();
                }

                return UpdaterCommand.CreateLaunch(UpdaterCommandKind.LaunchLegacy,
                    Path.Combine(assemblyDirectory, LegacyUpdaterExe), WithUninstallCommand(arguments));
            }

            // Outside that directory the result is a failure whose code is Failed only for
            // commands that need a target product, and None for the rest.
            return UpdaterCommand.CreateFailure(
                RequiresTargetProduct(command, arguments) ? ErrorCode.Failed : ErrorCode.None,
                "no rebranded agent is installed");
        }

        if (string.IsNullOrEmpty(servicePath))
        {
            return UpdaterCommand.CreateFailure(ErrorCode.Failed, "the rebranded service has no registered binary path");
        }

        // Example: servicePath C:\Svc\svc.exe and target "Foo" give C:\Svc\Foo plus the updater
        // suffix, launched with the normalized arguments.
        var serviceDirectory = Path.GetDirectoryName(servicePath);
        var updaterName = targetProduct + DorlaTorProcess.UpdaterSuffixWithExtension;
        var updaterPath = Path.Combine(serviceDirectory, updaterName);
        return UpdaterCommand.CreateLaunch(UpdaterCommandKind.LaunchTarget, updaterPath, NormalizeArguments(arguments));
    }

    private static bool IsSameDirectory(string directory, string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        // Compares the directory itself with the folder that contains path, using the same
        // normalization as the default-directory check.
        return string.Equals(Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar),
            Path.GetFullPath(Path.GetDirectoryName(path)).TrimEnd(Path.DirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);
    }

    private static string[] WithUninstallCommand(string[] arguments)
    {
        // Only reached when the first argument is /cleanup, so index zero exists; the copy leaves
        // the caller's array unchanged.
        var result = (string[])arguments.Clone();
        result[0] = UninstallCommand;
        return result;
    }

    private static bool IsTargetProductUpdater(string currentExeName, string targetProduct)
    {
        return !string.IsNullOrEmpty(currentExeName)
            && string.Equals(currentExeName, targetProduct + DorlaTorProcess.UpdaterSuffixWithExtension,
                StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsPlainUninstall(string command, string[] arguments)
    {
        // Only /beforeuninstall or /uninstall counts, and only when neither REBRAND=1 nor
        // DOWNGRADE=1 is present; /cleanup never counts.
        if (command == BeforeUninstallCommand || command == UninstallCommand)
        {
            if (!HasToken(arguments, RebrandToken))
            {
                return !HasToken(arguments, DowngradeToken);
            }
        }

        return false;
    }

    private static UpdaterCommand ResolveFromTargetUpdater(string[] arguments, bool? isServiceRunning, string legacyPath)
    {
        // Hands back to the legacy updater only when the service is known not to be running and a
        // legacy path is known. A failed query (null) is a noop here, and the arguments are passed
        // on without normalizing.
        if (isServiceRunning != false || string.IsNullOrEmpty(legacyPath))
        {
            return UpdaterCommand.CreateNoop();
        }

        var updaterPath = Path.Combine(Path.GetDirectoryName(legacyPath), LegacyUpdaterExe);
        return UpdaterCommand.CreateLaunch(UpdaterCommandKind.LaunchLegacy, updaterPath, arguments);
    }

    private static bool HasToken(string[] arguments, string token)
    {
        // Whole-argument, case-insensitive match: "downgrade=1" counts, "DOWNGRADE=10" does not.
        return arguments != null && arguments.Any(argument => string.Equals(argument, token, StringComparison.OrdinalIgnoreCase));
    }

    private static bool HasTargetProduct(string[] arguments)
    {
        if (arguments != null)
        {
            // A prefix match, so TARGET_PRODUCT= with any value, even an empty one, counts as
            // present.
            return arguments.Any(argument => argument.StartsWith(TargetProductPrefix, StringComparison.OrdinalIgnoreCase));
        }

        return false;
    }
}
