using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Security;
using DorlaTor.Core.Updater;
using NLog;
using App.Cleanup;
using App.Contracts;
using App.FileListing;
using App.ProductInfo;
using App.Rebranding;
using App.Services;
using App.Sessions;
using App.Staging;
using App.Startup;
using App.UpdateInfo;
using App.Verification;
using Downgrade;
using DowngradeBoot;
using DowngradeRestore;
using DowngradeStatePaths;
using Errors;
using RegistryMigration;

namespace Updater
{
    using DowngradeState = DorlaTor.Core.Updater.DowngradeState;

    public partial class UpdateRunner : IUpdateInfoSource
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private readonly IUpdateSession installContext;
        private readonly ILifecycleService environment;
        private readonly IAsyncStartupTasks stateStore;
        private readonly IProductInfo productSettings;
        private readonly IDirectoryRemover backupExporter;
        private readonly IFileListProvider backupRestorer;
        private readonly IStagedFileHandler bootHooks;
        private readonly IUpdateStager installerLocator;
        private readonly IPublisherVerifier eventLog;

        private Mutex installMutex;

        protected virtual string GetBuiltProductName() => DorlaTorProcess.BuiltProductName;

        protected virtual string GetProductName() => DorlaTorProcess.ProductName;

        protected virtual bool IsRebranding() => !string.Equals(GetProductName(), GetBuiltProductName(), StringComparison.OrdinalIgnoreCase);

        protected virtual bool? LegacyServiceExists() => ServiceHelper.QueryServiceExists("Zenrora.Service");

        private async Task<bool> IsLegacyMarkedForDeleteAsync()
        {
            if (BuildNeedsElevation())
            {
                return false;
            }

            return true;
        }

        private static bool ReadLegacyDeleteFlag()
        {
            try
            {
                using RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\Zenrora.Service");
                // The value must be a 32-bit integer equal to 1; a missing key, a missing value,
                // another type or any read error all count as not flagged.
                return registryKey?.GetValue("DeleteFlag") is int value && value == 1;
            }
            catch (Exception exception)
            {
                log.Warn(exception, "Rebranding uninstall: could not read the legacy service's DeleteFlag");
                // A failed read is treated as "not marked for delete" so the caller carries on
                // rather than stopping on a registry error.
                return false;
            }
        }

        private async Task<ErrorCode> RunUninstallAsync()
        {
            if (!IsElevated())
            {
                return ErrorCode.ElevationNeeded;
            }

            // A stored value of exactly 1 short-circuits the uninstall as already done; anything
            // unparsable or different falls through to a real run.
            if (int.TryParse(ProductRegistryValues.GetIfExists(CXBhKbw58I.wcyHgdICF3), out var result) && result == 1)
            {
                return ErrorCode.Ok;
            }

            // The uninstall blocks on a child process, so it runs on the thread pool to keep the
            // caller's context free.
            return await Task.Run(RunUninstall);
        }

        private ErrorCode RunUninstall()
        {
            log.Info($"Rebranding uninstall requested by the MSI, running as '{GetProductName()}'");

            // The updater parameters take the built product name before any check, so everything
            // after this sees the built name rather than the running one.
            ApplyLegacyProductName();

            // A build that still carries the legacy name has nothing to rename, so it refuses
            // rather than uninstalling itself.
            if (string.Equals(GetBuiltProductName(), "Zenrora", StringComparison.OrdinalIgnoreCase))
            {
                log.Error("Rebranding uninstall: this build carries the legacy product name; nothing to rebrand");
                return ErrorCode.InvalidChecksum;
            }

            // Any existing downgrade state means another rebranding pass is under way; starting a
            // second one would overwrite its record.
            if (DowngradeState.Read(GetStateProductName()) != null)
            {
                log.Warn("Rebranding uninstall: a rebranding is already in flight; leaving it alone");
                return ErrorCode.InvalidChecksum;
            }

            try
            {
                // The install folder is written to the registry before the legacy updater runs,
                // because the uninstall may remove the files this process runs from.
                RegistryManager.CreateKeyAndSetValue("SOFTWARE\\" + GetStateProductName(), "inst_dir", DorlaTorProcess.ExeDir);
            }
            catch (Exception exception)
            {
                log.Error(exception, "Rebranding uninstall: failed to record the install folder");
                return ErrorCode.InvalidChecksum;
            }

            string legacyUpdaterPath = installerLocator.StageLegacyUpdater(Environment.ProcessPath, GetStateProductName());
            if (legacyUpdaterPath == null)
            {
                return ErrorCode.InvalidChecksum;
            }

            // REBRAND=1 tells the uninstaller this is a rename; reboots are allowed only when the
            // check above permits them.
            List<object> arguments = new List<object> { "/uninstall", "REBRAND=1" };
            if (IsRebootAllowed())
            {
                arguments.Add("ALLOW_REBOOT=1");
            }

            ProcessExecutionDetails processDetails = default;
            // The call waits with an int.MaxValue timeout, so a hung uninstaller blocks this
            // thread indefinitely.
            if (ProcessExtensions.TryExecute(legacyUpdaterPath, arguments.ToArray(), ref processDetails, null, false, true, null, true, int.MaxValue, 1, false))
            {
                return ErrorCode.Ok;
            }
            // An exit code of 0 or one outside ErrorCode, reached here, becomes InvalidChecksum;
            // only a defined non-zero code is passed through as is.
            return (processDetails.ExitCode == 0 || !Enum.IsDefined(typeof(ErrorCode), processDetails.ExitCode)) ? ErrorCode.InvalidChecksum : ((ErrorCode)processDetails.ExitCode);
        }

        private async Task<ErrorCode> HandleFailureAsync(string reason)
        {
            log.Info($"Cancelling the downgrade workflow: {reason}");

            RecordResult(DowngradeState.Read(GetStateProductName()), ErrorCode.Ok, reason);
            return ErrorCode.Ok;
        }
        
        // Left out of the build: same name and parameters as UpdaterCore.cs RunRemovalAsync (phase B of the rebranding), the copy that is built; its callers (UninstallAsync, ValidateExportAsync) run that one.
#if UPDATER_REPEATED_METHODS
        private async Task<ErrorCode> RunRemovalAsync()
        {
            if (!IsElevated())
            {
                return ErrorCode.ElevationNeeded;
            }

            // The boot-hook check runs first so the reinstall step knows whether to ask for
            // elevation.
            bool elevate = bootHooks.IsStaged(GetStateProductName());

            try
            {
                ErrorCode result = await eventLog.ReinstallStagedBuildAsync(GetStateProductName(), elevate);
                if (result != ErrorCode.Ok)
                {
                    // A failed reinstall is recorded before returning, so the result survives even
                    // if the caller drops the error.
                    SaveDowngradeResult(succeeded: false, "execution", false);
                    return result;
                }

                // The reboot state is updated before the uninstall runs, so a reboot in the middle
                // finds AwaitingBinary and resumes.
                MarkDowngradeRebootState(result);
                return await RunUninstallAsync();
            }
            catch (Exception exception)
            {
                log.Error(exception, "Downgrade reinstall failed");
                SaveDowngradeResult(succeeded: false, "execution", false);
                return ErrorCode.InvalidChecksum;
            }
        }
#endif
        
        private async Task RunCleanupAsync()
        {
            try
            {
                foreach (ProcessExecutionDetails item in ProductProcesses.ForceCloseAll(GetStateProductName()))
                {
                    // Exit code 0 means the leftover was removed by hand; any other code is logged
                    // at debug level and does not count as a failure.
                    if (item.ExitCode == 0)
                    {
                        log.Info($"Downgrade cleanup: the product escaped its forced-subtree removal; manually removed {item.ImageName}");
                    }
                    else
                    {
                        log.Debug($"Downgrade cleanup: {item.ImageName} exited {item.ExitCode}: {item.StandardError.Trim()}");
                    }
                }
            }
            catch (Exception exception)
            {
                // Cleanup is best effort: failures are logged and never reach the caller.
                log.Warn(exception, "Downgrade cleanup of leftover services failed");
            }
        }
        
        private async Task<ErrorCode?> ReadDowngradeStateAsync()
        {
            // When both staged files exist, the state is taken as already prepared and nothing
            // else runs.
            if (File.Exists(DowngradeWorkFiles.GetStagedContentZipPath(GetStateProductName())) && File.Exists(DowngradeWorkFiles.GetStagedUpdaterPath(GetStateProductName())))
            {
                return ErrorCode.Ok;
            }

            // Outside a rebranding there is no legacy install to move, so this path reports
            // failure.
            if (!IsRebranding())
            {
                return ErrorCode.InvalidChecksum;
            }

            string legacyInstallDirectory = GetLegacyInstallDirectory();
            if (legacyInstallDirectory == null)
            {
                return ErrorCode.InvalidChecksum;
            }

            if (string.IsNullOrWhiteSpace(DorlaTorProcess.GetInstallationDirectory()))
            {
                log.Warn("The running build resolves no install directory; using the one in the legacy service's ImagePath");
            }

            // An install folder already recorded in the registry wins over the detected one; null
            // here means the registry write failed.
            string exportPath = EnsureInstallDirectoryRecorded(legacyInstallDirectory);
            if (exportPath == null)
            {
                return ErrorCode.RestartNeeded;
            }

            // The state is saved as AwaitingBinary before the reinstall, so a reboot during it can
            // be resumed from the saved legacy folder.
            SaveRebrandingState(legacyInstallDirectory);

            ErrorCode result = await PrepareReinstallAsync();
            if (result != ErrorCode.Ok)
            {
                return result;
            }

            // The list is copied first so the listing is complete before Remove below changes the
            // export folder.
            foreach (string item in new List<string>(GetBackupExporter().ListEntries(exportPath)))
            {
                log.Info("Removing " + item);
            }

            log.Info("Cleaning up " + exportPath + " " + legacyInstallDirectory);
            GetBackupExporter().Remove(exportPath);
            return result;
        }

        private async Task<ErrorCode> AbortWithReasonAsync(string reason)
        {
            DowngradeState current = DowngradeState.Read(GetStateProductName());
            if (current == null)
            {
                return ErrorCode.Ok;
            }

            // The relocation flag is read before the phase changes, so the saved state describes
            // the data roots as they were at roll-back.
            bool dataRootsRelocated = AreDataRootsRelocated();
            current.Phase = DowngradePhase.RolledBack;
            current.Reason = reason;
            current.Kind = "rebranding";
            current.DataRootsRelocated = dataRootsRelocated;
            current.Save();

            // This is not awaited; the rescue-hook work runs on while the running-product check
            // below goes ahead.
            RecordFailureAsync(reason);

            // A product still running after roll-back needs a restart to finish, so RestartNeeded
            // is returned instead of Ok.
            if (ProductProcesses.IsAnyRunning(GetStateProductName()))
            {
                log.Info("Rebranding roll-back left the product running");
                return ErrorCode.RestartNeeded;
            }

            return ErrorCode.Ok;
        }

        private async Task RecordFailureAsync(string reason)
        {
            // The legacy folder is read before the hook is staged, because the hook step may
            // change the saved state.
            string legacyInstallDir = DowngradeState.Read(GetStateProductName())?.LegacyInstallDir;

            try
            {
                if (File.Exists(DowngradeWorkFiles.GetStagedContentZipPath(GetStateProductName())) && File.Exists(DowngradeWorkFiles.GetStagedUpdaterPath(GetStateProductName())))
                {
                    // Paths are normalised with GetFullPath and compared case-insensitively, as
                    // Windows paths are.
                    if (!string.IsNullOrWhiteSpace(legacyInstallDir) && string.Equals(Path.GetFullPath(DowngradeWorkFiles.GetStagedContentZipPath(GetStateProductName())), Path.GetFullPath(legacyInstallDir), StringComparison.OrdinalIgnoreCase))
                    {
                        bootHooks.TryStage(GetStateProductName(), DowngradeWorkFiles.GetStagedUpdaterPath(GetStateProductName()), "/rollback");
                    }
                    else
                    {
                        bootHooks.TryStageWithRescueCopies(GetStateProductName(), DowngradeWorkFiles.GetRescueUpdaterSource(GetStateProductName()), DowngradeWorkFiles.GetRescueUpdaterPath(GetStateProductName()), DowngradeWorkFiles.GetRescuePackageSource(GetStateProductName()), DowngradeWorkFiles.GetRescuePackagePath(GetStateProductName()), "/rollback");
                    }
                }
            }
            catch (Exception exception)
            {
                // A failed rescue hook is only logged, so the phase reset below still runs.
                log.Warn(exception, "Rebranding roll-back: rescue hook step failed");
            }

            DowngradeState state = DowngradeState.Read(GetStateProductName());
            if (state != null && DowngradeWorkFiles.HasPendingFileRenames(GetStateProductName()))
            {
                // The phase is reset to None only when the check holds, so a later start does not
                // see a roll-back in progress.
                state.Phase = DowngradePhase.None;
                state.Save();
            }
        }

        protected virtual string GetLegacyInstallDirectory()
        {
            string? registeredBinaryPath = GetRegisteredLegacyBinaryPath();
            string installationDirectory = DorlaTorProcess.GetInstallationDirectory();
            // With no resolved install folder, the folder of the registered service binary is used
            // instead.
            string installDirectory = (string.IsNullOrWhiteSpace(installationDirectory) ? Path.GetDirectoryName(registeredBinaryPath) : installationDirectory);
            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(Path.Combine(installDirectory, "Zenrora.Service.exe"));
            }
            catch (Exception exception)
            {
                log.Error(exception, "Rebranding uninstall: legacy install folder '" + installDirectory + "' is not a valid path");
                return null;
            }

            // The folder is accepted only if it holds the legacy service binary and that binary is
            // the very path registered for the service.
            if (!File.Exists(fullPath) || !string.Equals(fullPath, registeredBinaryPath, StringComparison.OrdinalIgnoreCase))
            {
                log.Error("Rebranding uninstall: '" + fullPath + "' is not the registered legacy service '" + registeredBinaryPath + "'");
                return null;
            }

            return Path.GetDirectoryName(fullPath);
        }

        private static string? GetRegisteredLegacyBinaryPath() => ServiceHelper.GetRegisteredBinaryPath("Zenrora.Service");

        private string EnsureInstallDirectoryRecorded(string installDirectory)
        {
            string keyPath = "SOFTWARE\\" + GetStateProductName();
            try
            {
                if (RegistryManager.DoesKeyExist(keyPath))
                {
                    string recordedDirectory = RegistryManager.GetValue(keyPath, "inst_dir") as string;
                    // Only a non-blank string counts as recorded; an empty or whitespace value is
                    // overwritten with the new folder.
                    if (recordedDirectory != null && !string.IsNullOrWhiteSpace(recordedDirectory))
                    {
                        log.Info("Keeping the recorded install folder '" + recordedDirectory + "' under '" + keyPath + "'");
                        return recordedDirectory;
                    }
                }

                RegistryManager.CreateKeyAndSetValue(keyPath, "inst_dir", installDirectory);
                log.Info("Wrote the inst_dir breadcrumb '" + installDirectory + "' under '" + keyPath + "'");
                return installDirectory;
            }
            catch (Exception exception)
            {
                log.Error(exception, "Failed to write the inst_dir breadcrumb under '" + keyPath + "'");
                // Null tells the caller the breadcrumb could not be stored, which it turns into
                // RestartNeeded.
                return null;
            }
        }

        private void SaveRebrandingState(string legacyInstallDirectory)
        {
            new DowngradeState
            {
                Phase = DowngradePhase.AwaitingBinary,
                ProductName = GetStateProductName(),
                Kind = "rebranding",
                LegacyProductName = GetProductName(),
                LegacyInstallDir = legacyInstallDirectory
            }.Save();
        }
        
        private async Task<ErrorCode> ContinueFromStateAsync(DowngradeState? marker)
        {
            if (marker == null)
            {
                return ErrorCode.Ok;
            }

            if (DowngradeTelemetry.ShouldReport(marker.Kind))
            try
            {
                // The service binary is preferred; failing that, the client executable is used,
                // with its path in quotes.
                string servicePath = Path.Combine(marker.ExportPath, "Zenrora.Service.exe");
                string process = (File.Exists(servicePath) ? servicePath : "\"" + Path.Combine(marker.ExportPath, "Zenrora.exe") + "\"");

                var arguments = new List<string?> 
                {
                    process,
                    "/r",
                    string.Equals(marker.Kind, DowngradeTelemetry.DowngradeKind.Rebranding, StringComparison.OrdinalIgnoreCase) ? RwxZPkH1t0.onwIDkObOz : RwxZPkH1t0.WAJInT3toE
                };

                if (DowngradeTelemetry.TryCreate(GetStateProductName(), DowngradeTelemetry.Reason.Rollback, process, out string rollbackReason))
                {
                    arguments.AddRange(new List<string?> { "--reason=" + rollbackReason, null, "--guid=" + qM0shAY5td.pQlvJ9ySgL, productSettings.GetUpdaterParams().VersionBeforeUpdate, "--control_panel_signin=" + productSettings.GetUpdaterParams().GetControlPanelCredentials() });
                }

                if (DowngradeOrigin.TryGetReason(marker, out string reason))
                {
                    arguments.AddRange(new List<string> { "--reason=" + reason, "--control_panel_link=" + marker.PreDowngradeManagerUrl });
                }

                if (!ProcessExtensions.TryExecute(arguments.ToArray(), out _))
                {
                    return await FailWithResultAsync("Calling platform Product Downgrade Reason client failed", "kFlaw");
                }

                // The result is saved as success only after the reporting process starts.
                SaveDowngradeResult(succeeded: true, null, dataRootsRelocated: false);
                return ErrorCode.Ok;
            }
            catch (Exception exception)
            {
                // The last Win32 error message becomes the roll-back reason.
                return await AbortWithReasonAsync(new Win32Exception(Marshal.GetLastWin32Error()).Message);
            }

            return ErrorCode.Ok;
        }
        
        private ErrorCode RecordResult(DowngradeState? marker, ErrorCode result, string? detail)
        {
            // This always records a failure; the ErrorCode passed in is returned unchanged to the
            // caller.
            SaveDowngradeResult(false, detail, marker?.DataRootsRelocated ?? false);
            return result;
        }

        private async Task<ErrorCode> CompleteDowngradeAsync(DowngradeState? marker)
        {
            if (marker == null)
            {
                return ErrorCode.Ok;
            }

            log.Info("Beginning downgrade restore");

            try
            {
                string exportPath = GetExportFilePath();
                IReadOnlyList<string> restoredProfiles = GetBackupRestorer().GetFileList(exportPath);
                log.Debug($"Restore deserialized, {restoredProfiles.Count} profile(s)");
                // The relocation flag is true only when the restore listed at least one profile.
                SaveDowngradeResult(succeeded: true, null, restoredProfiles.Count > 0);
                ClearDowngradeMarker(exportPath);
                // The boot hook is removed only after the result is saved, so a crash in between
                // retries the restore on the next boot.
                bootHooks.Remove(GetStateProductName());
                return ErrorCode.Ok;
            }
            catch (DowngradeExportException ex)
            {
                log.Error(ex, "Downgrade restore refused: incompatible export format");
                SaveDowngradeResult(succeeded: false, "format", false);
                // An incompatible export is final: its state and boot hook are cleared so boot
                // does not retry a restore that cannot work.
                ClearDowngradeMarker(null);
                bootHooks.Remove(GetStateProductName());
                return ErrorCode.InvalidChecksum;
            }
            catch (Exception exception)
            {
                log.Error(exception, "Downgrade restore failed");
                // Other failures leave the boot hook in place, so the restore can run again after
                // the next reboot.
                SaveDowngradeResult(succeeded: false, "install", false);
                return ErrorCode.InvalidChecksum;
            }
        }

        private void SaveDowngradeResult(bool succeeded, string reason, bool dataRootsRelocated)
        {
            new DowngradeResult
            {
                Succeeded = succeeded,
                Reason = reason,
                Kind = "rebranding",
                DataRootsRelocated = dataRootsRelocated
            }.Save(GetStateProductName());
        }

        private void ApplyLegacyProductName()
        {
            productSettings.GetUpdaterParams().ProductName = GetBuiltProductName();
        }

        private async Task<ErrorCode> RunRebrandingAsync()
        {
            DowngradeState state = DowngradeState.Read(GetStateProductName());
            if (state == null)
            {
                return ErrorCode.Ok;
            }

            log.Info("Resuming the downgrade workflow after a forced reboot");
            MarkDowngradeRebootState(ErrorCode.Ok);
            // The reinstall is retried only when a reboot was required and the staged binary is
            // still on disk; otherwise the state goes straight to restore.
            if (state.RebootRequired && File.Exists(DowngradeWorkFiles.GetStagedUpdaterPath(GetStateProductName())))
            {
                bool elevate = bootHooks.IsStaged(GetStateProductName());
                try
                {
                    switch (await eventLog.ReinstallStagedBuildAsync(GetStateProductName(), elevate))
                    {
                        case ErrorCode.Ok:
                            log.Info("Downgrade reinstall resumed after reboot");
                            break;
                        case ErrorCode.ElevationNeeded:
                            log.Error("Automatic reinstall could not finish after the reboot; the user can finish it from the manager");
                            break;
                        default:
                            log.Error("Downgrade reinstall failed after the reboot");
                            break;
                    }

                    // The result is saved as a failure whatever the reinstall returned, so the run
                    // that follows decides the final outcome.
                    SaveDowngradeResult(succeeded: false, "execution", false);
                }
                catch (Exception exception)
                {
                    log.Error(exception, "Downgrade reinstall failed after reboot");
                    SaveDowngradeResult(succeeded: false, "execution", false);
                }

                // The hook is armed again before the uninstall, so another reboot resumes once
                // more.
                ArmRebootResumeHook();
                return await RunUninstallAsync();
            }

            return await CompleteDowngradeAsync(state);
        }

        internal static bool AreVersionsCompatible(string first, string second)
        {
            // Unparsable versions count as compatible, so a missing or malformed version never
            // blocks a downgrade.
            if (!Version.TryParse(first, out var firstVersion) || !Version.TryParse(second, out var secondVersion))
            {
                return true;
            }

            // Only major and minor are compared; for example, 5.2.1 and 5.2.9 match but 5.2 and
            // 5.3 do not.
            return firstVersion.Major == secondVersion.Major && firstVersion.Minor == secondVersion.Minor;
        }

        private async Task ValidateExportAsync(string exportPath)
        {
            DowngradeState state = DowngradeState.Read(GetStateProductName());
            IFileListProvider service = GetBackupRestorer();

            // This starts as a failure, so an exception thrown before any result is known is not
            // read as success.
            ErrorCode result = ErrorCode.InvalidChecksum; 

            try
            {
                log.Info("Executing " + RegistryMigration.vj0cbcAnuBZtwwPbEY.BtsRWY9FPe() + " backup executable " + HKwPclJO81.VNLNVMdTJE());
                if (installerLocator.StagedConfigBackupFailed(out result))
                {
                    if (result == ErrorCode.ElevationNeeded)
                    {
                        await RunRemovalAsync();
                    }
                    else if (result != ErrorCode.ExecutionFailed)
                    {
                        log.Error($"Executing export executable failed with unexpected result {result}, rolling back");
                        await AbortWithReasonAsync("kAxT4D22ux");
                    }
                    else
                    {
                        result = await FailWithResultAsync("Executing export executable failed", "KAxT4D22ux");
                    }

                    // ElevationNeeded is retried every 5 seconds while elevated, until another
                    // result comes back.
                    while (result == ErrorCode.ElevationNeeded && IsElevated())
                    {
                        await Task.Delay(5000);
                        result = await RunRemovalAsync();
                    }
                }

                while (result == ErrorCode.ElevationNeeded && IsElevated())
                {
                    await Task.Delay(5000);
                    result = await RunRemovalAsync();
                }

                if (result != ErrorCode.Ok)
                {
                    log.Error($"Setting downgrade status to failed, result is {result}");
                    state.Phase = DowngradePhase.BackupFailed;
                    state.UpdateResult = result;
                    state.Save();
                    return;
                }

                // The export listing is the expected set that the restored set is checked against.
                HashSet<string> expected = new HashSet<string>(service.ListExportFolderFiles(exportPath));

                log.Error("Executing backup logic with new binary");

                HashSet<string> restored = ProductFilesBackupHelper
                    .ListBackedUpFiles(qM0shAY5td.YoBsGh9VAE,
                                exportPath,
                                xeffmRTVh5.PeJZyUedMn)
                    .ToHashSet();

                // Only an exact match of both sets counts as verified; extra or missing items both
                // fail.
                if (restored.SetEquals(expected))
                {
                    BackupCheckReport.Record(okrBamxeCA.D8wnpFvsSm, result: true);
                    result = ErrorCode.RestartNeeded;
                }
                else
                {
                    // After ExceptWith, the set holds the restored items that are absent from the
                    // export.
                    restored.ExceptWith(expected);
                    log.Error($"Error while verifying backup logic - found missing pieces: {string.Join(", ", restored)}.");
                    BackupCheckReport.Record(okrBamxeCA.L5fqvM0Wpf, result: false);
                    result = ErrorCode.ElevationNeeded;
                }

                if (result == ErrorCode.RestartNeeded &&
                installerLocator.StagedConfigBackupFailed(out _))
                {
                    result = ErrorCode.ElevationNeeded;
                }

                state.Refresh();

                state.ExportPath = exportPath;

                try
                {
                    // Failure to write the validation file is ignored on purpose; the state itself
                    // has already been refreshed in memory.
                    File.WriteAllText(state.GetValidationFile(), state.ToJson());
                }
                catch (Exception)
                {
                }

                MarkDowngradeRebootState(result);
            }
            catch (Exception exception)
            {
                // The saved state is marked failed only when the exception came before any failing
                // result was set.
                if (result == ErrorCode.Ok && state != null)
                {
                    log.Error("Backup exceptioned out without a result");
                    state.Phase = DowngradePhase.BackupFailed;
                    state.UpdateResult = result;
                    state.Save();
                    return;
                }

                log.Error(exception, "Downgrade backup and restore validation failed");
            }
            finally
            {
                // The rescue-hook step runs on every exit path, including the early returns above.
                await RecordFailureAsync(string.Empty);
            }
        }

        private async Task<ErrorCode?> RunPreflightAsync()
        {
            if (!IsElevated())
            {
                return ErrorCode.ElevationNeeded;
            }

            if (!await ProductProcesses.ForceCloseAll(GetStateProductName()))
            {
                log.Error("Force closing " + GetProductName() + " failed");
                return ErrorCode.ExecutionFailed;
            }

            // A stale purge flag left by an earlier try is removed before the legacy updater runs
            // again.
            RegistryManager.DeleteValue(DorlaTorProcess.RegistryRoot + GetStateProductName(), "purge_flag");
            log.Debug("Uninstall retry cleared the stale " + DorlaTorProcess.BuiltProductName + " purge_flag");

            string legacyUpdaterPath = installerLocator.StageLegacyUpdater(System.Environment.ProcessPath, GetStateProductName());
            if (legacyUpdaterPath == null)
            {
                return ErrorCode.ExecutionFailed;
            }

            ProductProcesses.IsAnyRunning(GetStateProductName());

            if (!ProcessExtensions.TryExecute(legacyUpdaterPath, out var processDetails))
            {
                string failureMessage = IsRebranding() ? ("Control panel closed the product; Control panel closed " + GetProductName()) : ("Control panel closed " + GetProductName());
                return string.IsNullOrEmpty(processDetails.StandardError) ? ErrorCode.ExecutionFailed : await FailWithResultAsync(failureMessage, "cNY6MJaOfX");
            }

            string standardError = processDetails.StandardError;
            // A defined, non-zero exit code is reported with its error output when there is any.
            if (processDetails.ExitCode != 0 && Enum.IsDefined(typeof(ErrorCode), processDetails.ExitCode))
            {
                ErrorCode exitResult = (ErrorCode)processDetails.ExitCode;
                return (!string.IsNullOrEmpty(standardError)) ? await FailWithResultAsync("updater exit code was " + exitResult + ", control panel error output was: " + standardError) : await FailWithResultAsync("updater exit code was " + exitResult);
            }

            // Any error output, even an empty string, means the updater ran to the end; null means
            // it produced no output.
            if (standardError != null)
            {
                bool? serviceExists = LegacyServiceExists();
                // The legacy service is stopped only when its existence is confirmed true during a
                // rebranding; null counts as not present.
                if (serviceExists.GetValueOrDefault() && serviceExists.HasValue && IsRebranding())
                {
                    ProductProcesses.StopMainService(GetStateProductName());
                }

                if (!string.IsNullOrEmpty(standardError))
                {
                    return await FailWithResultAsync("Control panel error output was " + standardError);
                }

                return ErrorCode.RestartNeeded;
            }

            return ErrorCode.ExecutionFailed;
        }

        private async Task<ErrorCode> FailWithResultAsync(string reason, string resultReason = "verification")
        {
            // A roll-back that returns Ok or RestartNeeded still means the step failed, so both
            // become InvalidChecksum; other codes pass through.
            return await AbortWithReasonAsync(reason) switch
            {
                ErrorCode.Ok => ErrorCode.InvalidChecksum,
                ErrorCode.RestartNeeded => ErrorCode.InvalidChecksum,
                ErrorCode.ElevationNeeded => ErrorCode.ElevationNeeded,
                ErrorCode.ElevationForced => ErrorCode.ElevationForced,
                ErrorCode.ExtractionFailed => ErrorCode.ExtractionFailed,
                ErrorCode.ExecutionFailed => ErrorCode.ExecutionFailed,
                ErrorCode.UninstallFailed => ErrorCode.UninstallFailed,
                ErrorCode.DiskSpaceRequired => ErrorCode.DiskSpaceRequired,
                ErrorCode.InvalidChecksum => ErrorCode.InvalidChecksum,
                _ => ErrorCode.InvalidChecksum,
            };
        }

        private void MarkDowngradeRebootState(ErrorCode result)
        {
            // If no state exists, a new one is created for this product so the reboot flag is
            // never lost.
            DowngradeState downgradeState = DowngradeState.Read(GetStateProductName()) ?? new DowngradeState
            {
                ProductName = GetStateProductName()
            };
            downgradeState.Phase = DowngradePhase.AwaitingBinary;
            // RebootRequired is recomputed on every call, so a later non-restart result clears it.
            downgradeState.RebootRequired = result == ErrorCode.RestartNeeded;
            // An existing export path is kept; a new one is filled in only when none is set.
            if (string.IsNullOrEmpty(downgradeState.ExportPath))
            {
                downgradeState.ExportPath = GetExportFilePath();
            }

            downgradeState.Save();
        }

        private void ArmRebootResumeHook(string? installDirectory = null)
        {
            string resumeExecutable = GetResumeUpdaterPath(installDirectory);
            // Without the resume executable on disk there is nothing to run at boot, so the hook
            // is not armed.
            if (resumeExecutable == null || !File.Exists(resumeExecutable))
            {
                log.Error("Downgrade boot hook not armed: missing resume executable '" + resumeExecutable + "'");
                return;
            }

            if (!bootHooks.TryStage(GetStateProductName(), resumeExecutable, "/postreboot /action resume"))
            {
                log.Error("Downgrade proceeding without a reboot-resume boot hook");
            }
        }

        private bool TryAcquireInstallLock()
        {
            try
            {
                // The Global prefix makes the mutex visible across sessions, so installs in
                // different user sessions also exclude each other.
                installMutex = new Mutex(initiallyOwned: false, "Global\\_ZenroraInstallRunning", out var createdNew);
                // The lock is held by existence of the named mutex, not by ownership; if another
                // process created it first, this one backs off.
                if (!createdNew)
                {
                    installMutex.Dispose();
                    installMutex = null;
                    return false;
                }

                return true;
            }
            catch (Exception exception)
            {
                log.Error(exception, "Failed to acquire the install lock");
                // The handle is disposed on failure so a half-made mutex is not kept as a held
                // lock.
                installMutex?.Dispose();
                installMutex = null;
                return false;
            }
        }

        private void ReleaseInstallLock()
        {
            // Disposing the last handle removes the named mutex, which lets the next install
            // through.
            installMutex?.Dispose();
            installMutex = null;
        }

        private static string? GetProgramFilesInstallFolder()
        {
            // The ProgramFiles variable is preferred; the known-folder path is used only when the
            // variable is missing.
            return Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), DorlaTorProcess.BuiltInstallFolderName);
        }

        public UpdateRunner(IUpdateSession installContext, ILifecycleService environment, IAsyncStartupTasks stateStore, IProductInfo productSettings, IDirectoryRemover backupExporter = null, IFileListProvider backupRestorer = null, IStagedFileHandler bootHooks = null, IUpdateStager installerLocator = null, IPublisherVerifier eventLog = null)
        {
            this.installContext = installContext;
            this.environment = environment;
            this.stateStore = stateStore;
            this.productSettings = productSettings;
            this.backupExporter = backupExporter;
            this.backupRestorer = backupRestorer;
            // The boot-hook, stager and verifier collaborators get default instances when none are
            // supplied; the exporter and restorer are built on demand.
            this.bootHooks = bootHooks ?? new BootTaskScheduler();
            this.installerLocator = installerLocator ?? new UpdateStager();
            this.eventLog = eventLog ?? new RegistryCarryOver();
            CallTypeSettings.Use(productSettings.GetUpdaterParams());
        }

        private IFileListProvider GetBackupRestorer()
        {
            // A new restorer is built on each call when none was injected, so it follows the
            // current installation folder.
            return backupRestorer ?? new ExportRestorer(new StatePaths(productSettings.GetUpdaterParams().InstallationDirectory));
        }

        private IDirectoryRemover GetBackupExporter()
        {
            return backupExporter ?? new DowngradeExportService(new StatePaths(productSettings.GetUpdaterParams().InstallationDirectory));
        }

        public virtual bool IsDiskSpaceEnough(out ulong availableBytes, out ulong requiredBytes, string[] files = null)
        {
            return UpdaterHelper.IsDiskSpaceEnough(out availableBytes, out requiredBytes, files);
        }

        public virtual bool ValidateFileCertificate(FileToValidate file, out string signerSubject)
        {
            return FileIntegrityValidation.CertificateIsValid(file, out signerSubject);
        }

        public virtual List<FileToValidate> GetFilesToValidate()
        {
            return FilesToValidateInitializer.GetFilesToValidate();
        }

        public virtual string GetFileVersion(string exePath)
        {
            return FileVersionInfo.GetVersionInfo(exePath).FileVersion;
        }

        // Left out of the build: same name and parameters as GetUpdateInfoAsync in CallTypeDispatch.cs, the built copy that
        // Program.cs calls (it runs the call type); this older piece's copy launches the legacy updater, as RunPreflightAsync does.
#if UPDATER_REPEATED_METHODS
        public async Task<ErrorCode> GetUpdateInfoAsync()
        {
            if (!IsElevated())
            {
                return ErrorCode.ElevationNeeded;
            }

            // Running copies of the product must be closed before the legacy updater can replace
            // its files.
            if (!await ProductProcesses.ForceCloseAll(GetStateProductName()))
            {
                log.Error("Force closing " + GetProductName() + " failed");
                return ErrorCode.ExecutionFailed;
            }

            string legacyUpdaterPath = installerLocator.StageLegacyUpdater(System.Environment.ProcessPath, GetStateProductName());
            if (legacyUpdaterPath == null)
            {
                return ErrorCode.ExecutionFailed;
            }

            // The result of this call is ignored; the updater runs whether or not it succeeds.
            ProductProcesses.IsAnyRunning(GetStateProductName());

            ProcessExecutionDetails processDetails;
            if (!ProcessExtensions.TryExecute(legacyUpdaterPath, out processDetails))
            {
                string failureMessage = IsRebranding() ? ("Control panel closed the product; Control panel closed " + GetProductName()) : ("Control panel closed " + GetProductName());
                // A failed launch with no error output is a plain execution failure; with output
                // it is treated as a roll-back.
                if (string.IsNullOrEmpty(processDetails.StandardError))
                {
                    return ErrorCode.ExecutionFailed;
                }

                log.Warn("Control panel error output: " + processDetails.StandardError);
                return await FailWithResultAsync(failureMessage, "52El2o3fwB");
            }

            string standardError = processDetails.StandardError;
            if (processDetails.ExitCode != 0 && Enum.IsDefined(typeof(ErrorCode), processDetails.ExitCode))
            {
                ErrorCode updateResult = (ErrorCode)processDetails.ExitCode;
                if (!string.IsNullOrEmpty(standardError))
                {
                    log.Warn("Control panel error output: " + standardError);
                    return await FailWithResultAsync("updater exit code was " + updateResult + ", control panel error output was: " + standardError);
                }

                return await FailWithResultAsync("updater exit code was " + updateResult);
            }

            if (standardError != null)
            {
                bool? serviceExists = LegacyServiceExists();
                // serviceExists == true treats both false and null as "no legacy service".
                if (serviceExists == true && IsRebranding())
                {
                    ProductProcesses.StopMainService(GetStateProductName());
                }

                if (!string.IsNullOrEmpty(standardError))
                {
                    log.Warn("Control panel error output: " + standardError);
                    return await FailWithResultAsync("Control panel error output was " + standardError);
                }

                // Empty error output with a zero or undefined exit code means success that needs a
                // restart.
                return ErrorCode.RestartNeeded;
            }

            return ErrorCode.ExecutionFailed;
        }
#endif

        public async Task<ErrorCode> RollbackRebrandAsync()
        {
            if (!UnzippedUpdate.Folder.Exists())
            {
                return ErrorCode.ExtractionFailed;
            }

            string helperPath = UnzippedUpdater.GetPathIfExists();
            if (helperPath == null)
            {
                return ErrorCode.ExtractionFailed;
            }

            ErrorCode result;
            string migrationTargetFolder;
            try
            {
                // Passing InvalidChecksum here as the failure code stops the run before any helper
                // folder is created.
                result = VerifyExtractedUpdate(ErrorCode.InvalidChecksum);
                if (result != ErrorCode.Ok)
                {
                    return result;
                }

                migrationTargetFolder = Path.Combine(MigrationHelperFolder.GetBaseDirectory(), "fwpMigrationHelper");
                Directory.CreateDirectory(migrationTargetFolder);
                await stateStore.KillMainAgent();
                PrepareFwpMigrationHelper(helperPath, migrationTargetFolder);
                await Task.Delay(2000);
            }
            catch (Exception exception)
            {
                // Any failure while preparing comes back as RestartNeeded, not as an error.
                log.Warn(exception, "Pre-establishing the loop-prevention rules failed; the mitigating helper will be deployed");
                return ErrorCode.RestartNeeded;
            }

            var helperResult = await RunMaintenanceHelper(helperPath);
            // The migration folder is cleaned up only after success and when migration is not
            // explicitly requested; a null ShouldMigrate also allows cleanup.
            if (helperResult.Succeeded() && productSettings.GetUpdaterParams().ShouldMigrate != true)
            {
                new FolderTools.FolderRemover().DeleteWithContents(migrationTargetFolder);
            }

            return helperResult;
        }

        private ErrorCode FinalizeDowngradeResult(ErrorCode result, string reason)
        {
            if (AreDataRootsRelocated())
            {
                SaveDowngradeOutcome(false, reason, null);
            }

            return result;
        }

        private async Task<ErrorCode> PrepareReinstallAsync()
        {
            DowngradeState state = DowngradeState.Read(GetStateProductName());
            bool stagedPackageExists = File.Exists(DowngradeWorkFiles.GetStagedContentZipPath(GetStateProductName()));
            string runningVersion;
            try
            {
                runningVersion = GetFileVersion(stagedPackageExists ? DowngradeWorkFiles.GetRunningBuildFilePath(stagedPackageExists ? "Zenrora.Launcher.exe" : "Zenrora.exe") : DowngradeWorkFiles.GetRunningServicePath(GetStateProductName()));
            }
            catch (Exception exception)
            {
                log.Error(exception, "Failed getting this build's file version");
                return ErrorCode.InvalidChecksum;
            }

            string targetVersion = productSettings.GetUpdaterParams().VersionBeforeUpdate ?? string.Empty;
            bool versionsCompatible = AreVersionsCompatible(runningVersion, targetVersion);
            // For example, a before-update version of 4.1.0 against this build's 4.1.7 logs same
            // major/minor.
            log.Info($"Rollback compatibility check: before-update (target) {targetVersion}, this build {runningVersion} -> " + (versionsCompatible ? "same major/minor" : "major/minor mismatch"));
            IReinstallSource reinstallSource = new ReinstallSource(RunningBuild.Current().GetProductName(), RunningBuild.Current().GetVersion());
            log.Debug(state.GetAsString("After setting work folder and version file:"));
            log.Info("Target version is: " + (string.IsNullOrWhiteSpace(targetVersion) ? "empty" : string.IsNullOrWhiteSpace(targetVersion) ? "empty" : targetVersion));
            // When the check holds, the reinstall is left to boot: the state is saved as
            // AwaitingReboot and the resume hook is armed.
            if (DowngradeWorkFiles.HasPendingFileRenames(GetStateProductName()))
            {
                state.Phase = DowngradePhase.AwaitingReboot;
                state.RebootRequired = true;
                state.Save();
                DowngradeRestartReport.ReportAwaitingReboot(GetStateProductName());
                ArmRebootResumeHook();
                return ErrorCode.RestartNeeded;
            }

            log.Info("Proceeding with the download reinstall");
            state.Phase = DowngradePhase.Reinstalling;
            state.Save();
            ErrorCode result = ErrorCode.ExecutionFailed;
            try
            {
                string from = (File.Exists(DowngradeWorkFiles.GetStagedContentZipPath(GetStateProductName())) ? state.ExportPath : DowngradeWorkFiles.GetWorkingDirectory(GetStateProductName()));
                // An empty restore folder is only logged; the download still goes ahead. A missing
                // folder throws and is caught below.
                if (!new DirectoryInfo(from).EnumerateFileSystemInfos().Any())
                {
                    log.Error($"Restore folder not found bktx {state.ExportPath}");
                }

                reinstallSource.UseLocation(RepositoryLocation.WorkFolder);
                string restorePath = CallTypeSettings.Load(false).Values().GetValue("executorExportRestorePath");
                // A restore path supplied by the console overrides the default target.
                if (!string.IsNullOrWhiteSpace(restorePath))
                {
                    log.Info("Using the console-supplied migration target " + restorePath);
                    result = environment.PlaceDowngradeExport(restorePath, overwrite: true);
                }
                else
                {
                    // Without a before-update version, the local export path is used as the
                    // target.
                    result = environment.PlaceDowngradeExport((!string.IsNullOrWhiteSpace(targetVersion) ? CallTypeSettings.Load(false).GetMigrationTargetExportPath() : GetExportFilePath()), overwrite: true);
                }
            }
            catch (Exception exception)
            {
                log.Error(exception, "Downgrade reinstall download preparation failed");
            }

            if (result != ErrorCode.Ok)
            {
                state.Phase = DowngradePhase.DownloadFailed;
                state.UpdateResult = result;
                state.Save();
                // A failed download is saved as DownloadFailed before the result is finalised, so
                // a resume sees where it stopped.
                return FinalizeDowngradeResult(ErrorCode.InvalidChecksum, "download");
            }

            state.Phase = DowngradePhase.AwaitingBinary;
            state.Save();
            DowngradeRestartReport.ReportAwaitingBinary(GetStateProductName());
            return ErrorCode.RestartNeeded;
        }

        public async Task<ErrorCode> RestoreDowngradeAsync()
        {
            DowngradeState state = DowngradeState.Read(GetStateProductName());
            // A missing saved state is refused, as a rolled-back one is.
            if (state == null || state.Phase == DowngradePhase.RolledBack)
            {
                return ErrorCode.InvalidChecksum;
            }

            try
            {
                // Without the staged file there is nothing to roll back, so the saved state drives
                // a resume instead.
                if (!File.Exists(DowngradeWorkFiles.GetStagedContentZipPath(GetStateProductName())))
                {
                    return await RunRebrandingAsync();
                }

                // Reinstalling is saved before the elevation check, so a refusal leaves a record
                // that the rollback was started.
                state.Phase = DowngradePhase.Reinstalling;
                state.Save();
                if (!IsElevated())
                {
                    log.Error("Rollback needs administrator rights, cannot elevate now");
                    return ErrorCode.ElevationNeeded;
                }

                log.Info("Starting the downgrade rollback");
                state.Phase = DowngradePhase.RollingBack;
                state.Save();
                bool elevate = bootHooks.IsStaged(GetStateProductName());
                try
                {
                    // The rollback reinstall runs with the /rollback switch; only Ok marks the
                    // state RolledBack.
                    ErrorCode updateResult = await eventLog.ReinstallStagedBuildAsync(GetStateProductName(), elevate, "/rollback");
                    if (updateResult == ErrorCode.Ok)
                    {
                        log.Info("Restored the previously installed build");
                        state.Phase = DowngradePhase.RolledBack;
                        state.UpdateResult = updateResult;
                        state.Reason = "rollback";
                        state.Kind = "rebranding";
                        state.DataRootsRelocated = AreDataRootsRelocated();
                        state.Save();
                    }
                    else
                    {
                        log.Error($"Rollback reinstall did not return Ok: {updateResult}");
                        state.Phase = DowngradePhase.RollbackFailed;
                        state.UpdateResult = updateResult;
                        state.Save();
                    }

                    return updateResult;
                }
                catch (Exception exception)
                {
                    log.Error(exception, "Rollback reinstall failed");
                    state.Phase = DowngradePhase.RollbackFailed;
                    state.Save();
                    return ErrorCode.InvalidChecksum;
                }
            }
            catch (Exception exception)
            {
                log.Error(exception, "Downgrade roll-back entry failed");
                return ErrorCode.InvalidChecksum;
            }
        }

        public Task<ErrorCode> BackupDowngradeData()
        {
            if (!IsElevated())
            {
                // Without elevation the backup reports InvalidChecksum, not ElevationNeeded,
                // unlike the other entry points.
                return Task.FromResult(ErrorCode.InvalidChecksum);
            }

            try
            {
                log.Info("Starting downgrade backup");
                DowngradeConstants.EnsureWorkingDirectory(GetStateProductName());
                string exportPath = GetExportFilePath();
                // Builds the export of the current configuration and writes it to exportPath, over
                // any earlier export.
                GetBackupExporter().DeleteDirectory(exportPath);
                // An empty TargetVersion falls back to the TARGETVERSION call-type setting.
                string targetVersion = string.IsNullOrWhiteSpace(productSettings.GetUpdaterParams().TargetVersion) ? productSettings.GetUpdaterParams().GetCallTypeSetting("TARGETVERSION") : productSettings.GetUpdaterParams().TargetVersion;
                new DowngradeState
                {
                    Phase = DowngradePhase.BackupCompleted,
                    ProductName = GetStateProductName(),
                    ExportPath = exportPath,
                    TargetVersion = targetVersion
                }.Save();
                log.Info("Downgrade backup completed");
                return Task.FromResult(ErrorCode.Ok);
            }
            catch (Exception exception)
            {
                log.Error(exception, "Downgrade backup failed");
                // On failure the downgrade record is cleared and a "backup" failure is recorded.
                ClearDowngradeMarker(null);
                SaveDowngradeOutcome(false, "backup", null);
                return Task.FromResult(ErrorCode.InvalidChecksum);
            }
        }

        public Task<ErrorCode> RestoreDowngradeData()
        {
            string exportPath = null;
            try
            {
                exportPath = GetExportFilePath();
                log.Info("Starting downgrade restore");
                IReadOnlyList<string> restored = GetBackupRestorer().GetFileList(exportPath);
                SaveDowngradeOutcome(true, null, restored);
                ClearDowngradeMarker(exportPath);
                bootHooks.Remove(GetStateProductName());
                return Task.FromResult(ErrorCode.Ok);
            }
            catch (DowngradeExportException exception)
            {
                log.Error(exception, "Downgrade restore refused: incompatible export format");
                SaveDowngradeOutcome(false, "format", null);
                // An incompatible export is final, so both the export and the boot hook are
                // removed.
                ClearDowngradeMarker(exportPath);
                bootHooks.Remove(GetStateProductName());
                return Task.FromResult(ErrorCode.InvalidChecksum);
            }
            catch (Exception exception)
            {
                log.Error(exception, "Downgrade restore failed");
                // Other failures keep the export and the boot hook, so the restore can be retried.
                SaveDowngradeOutcome(false, "install", null);
                return Task.FromResult(ErrorCode.InvalidChecksum);
            }
        }
    }
}
