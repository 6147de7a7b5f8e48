/*
 * Dispatches the updater run to an operation chosen by the call type in the updater parameters,
 * and holds the downgrade-restore, rebranding and install steps that finish such runs. The
 * finishing methods follow one pattern: record an outcome, resume or restart the agent, clear the
 * downgrade marker and remove the product's boot hook, keyed by GetStateProductName(). Failures
 * are logged, recorded with a short reason ("format" or "install") and returned as
 * ErrorCode.InstallationFailed. InstallAsync differs: it saves state and rethrows to its caller.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using App.UpdateInfo;
using Exceptions;
using ShortcutReconciliation;

namespace Updater
{
    public partial class UpdateRunner : IUpdateInfoSource
    {
        /// <summary>
        /// Maps the call type this run was started with to its operation; an unknown value throws
        /// instead of returning an error code. The cases stand in the order of the call-type values
        /// (Update ... RestoreConfig) under scrambled names; the labels are the values that
        /// Updater/Program.cs and the service's callargs.json set.
        /// </summary>
        public Task<DorlaTor.Core.Updater.ErrorCode> GetUpdateInfoAsync() => ExecuteCallTypeAsync();

        private async Task<DorlaTor.Core.Updater.ErrorCode> ExecuteCallTypeAsync()
        {
            // The parameters are read again in the default branch, so the message shows the exact
            // value that matched no case; every other case returns the awaited operation's code
            // without falling through.
            switch (productSettings.GetUpdaterParams().CallType)
            {
                case DorlaTor.Core.Updater.UpdaterCallType.Update:
                    return await Update();
                case DorlaTor.Core.Updater.UpdaterCallType.Install:
                    return await RollbackRebrandAsync();
                case DorlaTor.Core.Updater.UpdaterCallType.HotfixInstaller:
                    return await UnzipAsync();
                case DorlaTor.Core.Updater.UpdaterCallType.ConfigData:
                    return await RestoreDowngradeAsync();
                case DorlaTor.Core.Updater.UpdaterCallType.ChangeBrowserSettings:
                    return await BeforeUninstall();
                case DorlaTor.Core.Updater.UpdaterCallType.CleanInstall:
                    return await BackupDowngradeData();
                case DorlaTor.Core.Updater.UpdaterCallType.Rebrand:
                    return await RestoreDowngradeData();
                default:
                    throw new Exception($"Invalid updater call type: {productSettings.GetUpdaterParams().CallType}");
            }
        }

        private async Task<DorlaTor.Core.Updater.ErrorCode> RestoreExportedConfigurationAsync()
        {
            var marker = DorlaTor.Core.Updater.DowngradeState.Read(GetStateProductName());

            // When no marker was read, marker?.TargetVersion passes null; whether that counts as
            // compatible is decided by AreVersionsCompatible.
            if (!AreVersionsCompatible(marker?.TargetVersion, productSettings.GetUpdaterParams().NewVersion))
            {
                log.Warn($"Downgrade marker target '{marker?.TargetVersion}' does not match the installed " +
                    $"release '{productSettings.GetUpdaterParams().NewVersion}'; skipping restore of a stale/unrelated marker");

                // A mismatched marker is not treated as a failure: the outcome is saved as success
                // with no reason and no file list, and the same cleanup as the success path runs
                // before returning Ok.
                SaveDowngradeOutcome(true, null, null);
                ClearDowngradeMarker(null);
                bootHooks.Remove(GetStateProductName());
                await stateStore.ResumeAgent();
                return DorlaTor.Core.Updater.ErrorCode.Ok;
            }

            // Declared outside the try so both catch blocks can pass it on; it stays null if
            // GetExportFilePath throws, and ValidateExportAsync then receives null.
            string exportJson = null;

            try
            {
                exportJson = GetExportFilePath();

                log.Info("Downgrade: restoring configuration");

                // The file list read from the export is stored with the success outcome.
                IReadOnlyList<string> referenced = GetBackupRestorer().GetFileList(exportJson);
                SaveDowngradeOutcome(true, null, referenced);

                // The marker is cleared and the boot hook removed only after the outcome is saved
                // and the agent resumed, so an exception in those earlier steps reaches a catch
                // with both still in place.
                await stateStore.ResumeAgent();
                ClearDowngradeMarker(exportJson);
                bootHooks.Remove(GetStateProductName());

                log.Info("Downgrade completed");
                return DorlaTor.Core.Updater.ErrorCode.Ok;
            }
            catch (Errors.DowngradeExportException formatException)
            {
                // This more specific catch must stay before the general one; it records reason
                // "format", while every other exception records "install".
                log.Error(formatException, "Downgrade restore refused: incompatible export format");
                SaveDowngradeOutcome(false, "format", null);
                await ValidateExportAsync(exportJson);
                return DorlaTor.Core.Updater.ErrorCode.InstallationFailed;
            }
            catch (Exception exception)
            {
                log.Error(exception, "Downgrade restore failed after install");
                SaveDowngradeOutcome(false, "install", null);
                await ValidateExportAsync(exportJson);
                return DorlaTor.Core.Updater.ErrorCode.InstallationFailed;
            }
        }

        private async Task<DorlaTor.Core.Updater.ErrorCode> CompleteRebrandingInstallAsync(DorlaTor.Core.Updater.DowngradeState marker)
        {
            try
            {
                // A false result from the registry carry-over check is only logged; installation
                // still proceeds.
                if (!eventLog.VerifyPublisher("SOFTWARE\\Zenrora", DorlaTor.Core.DorlaTorProcess.AppKeyName))
                {
                    log.Error("Rebranding install: registry carry-over from 'SOFTWARE\\Zenrora' was incomplete; continuing");
                }

                await CreateServices();
                await PostUpdate();

                // Shortcut reconciliation is started in the background and not awaited, so its
                // completion does not affect this method's result.
                ShortcutReconciler.ReconcileInBackground(productSettings.GetUpdaterParams().InstallationDirectory);
                installContext.ClearCache();

                // marker must be non-null, because its DataRootsRelocated value is saved with both
                // the success and the failure result.
                SaveDowngradeResult(true, null, marker.DataRootsRelocated);
                await stateStore.ResumeAgent();
                ClearDowngradeMarker(null);
                bootHooks.Remove(GetStateProductName());

                log.Info("Rebranding completed");
                return DorlaTor.Core.Updater.ErrorCode.Ok;
            }
            catch (Exception exception)
            {
                log.Error(exception, "Rebranding install failed after file install");
                SaveDowngradeResult(false, "install", marker.DataRootsRelocated);
                // Rebranding has no export path, so validation receives null.
                await ValidateExportAsync(null);
                return DorlaTor.Core.Updater.ErrorCode.InstallationFailed;
            }
        }

        private async Task<DorlaTor.Core.Updater.ErrorCode> FailRebrandingTriggerAsync(string reason)
        {
            // Unlike the success paths, the boot hook is left in place and the agent resumes
            // through ResumeAgentAfterUpdate with the reason text.
            log.Error($"Rebranding trigger failed: {reason}; leaving the legacy agent untouched");
            ClearDowngradeMarker(null);
            await stateStore.ResumeAgentAfterUpdate($"Rebranding trigger failed: {reason}");
            return DorlaTor.Core.Updater.ErrorCode.InstallationFailed;
        }

        private async Task FinishWithExportAsync(string exportPath)
        {
            // The marker is cleared last, after the awaited legacy service restart, so an
            // exception from that restart leaves the marker set.
            bootHooks.Remove(GetStateProductName());
            await RestartLegacyServiceAfterFailedDowngradeAsync();
            ClearDowngradeMarker(exportPath);
        }

        private async Task InstallAsync(Func<Task> installDrivers)
        {
            log.Info("Starting install");

            // File locks are released before the try, so a failure here propagates without
            // SaveStateAsync being called.
            await installContext.ReleaseFileLocksAsync(productSettings.GetUpdaterParams().Files);

            try
            {
                await environment.RegisterServicesAsync();
                // Driver installation is supplied by the caller and runs after service
                // registration and before the VpnHost check.
                await installDrivers();

                if (!environment.EnsureVpnHostService())
                {
                    throw new ErrorCodeException("Failed to create the VpnHost service", DorlaTor.Core.Updater.ErrorCode.InstallationFailed);
                }
            }
            catch (Exception ex)
            {
                // State is saved on any failure, then ExceptionDispatchInfo rethrows the original
                // exception with its stack trace, so callers see the real cause, such as the
                // ErrorCodeException above.
                await installContext.SaveStateAsync();
                ExceptionDispatchInfo.Capture(ex).Throw();
            }

            // Data backup runs only when every install step succeeded, because the catch always
            // rethrows.
            await installContext.BackupDataAsync();
        }
    }
}
