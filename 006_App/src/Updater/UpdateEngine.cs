/*
 * Runs a product update as an ordered sequence and turns failures in the main sequence into an
 * ErrorCode instead of letting them escape. Update may first divert to an uninstall for
 * rebranding, or disarm a stale downgrade boot task. Otherwise it cleans leftovers and validates
 * the target version. It then prepares the environment, checks disk space, stops the agent through
 * stateStore, runs the installer and does post-update work. Failure paths resume the agent with a
 * reason, while success reconciles shortcuts in the background and resumes the agent normally. The
 * helpers handle legacy cleanup, rebranding aborts and downgrade pre-flight checks, where null
 * means proceed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;


namespace Updater
{
    using DorlaTor.Core.Updater;
    using App.UpdateInfo;
    using Exceptions;
    using ShortcutReconciliation;
    using ProductCatalog;

    /// <summary>
    /// Main update for updater .
    /// </summary>
    public partial class UpdateRunner : IUpdateInfoSource
    {
        public async Task<ErrorCode> Update()
        {
            try
            {
                log.Info("Starting update");

                if (IsRebranding())
                {
                    return await RunUninstallAsync();
                }

                if (BootTaskWinsOverLeftovers())
                {
                    log.Warn("Orphaned downgrade resume on a healthy machine; disarming the boot task");
                    // The boot hook is keyed by the state product name, and clearing the marker as
                    // well keeps the downgrade from resuming again; Success is returned without
                    // running any update.
                    bootHooks.Remove(GetStateProductName());
                    ClearDowngradeMarker(null);
                    return ErrorCode.Success;
                }

                CleanLeftovers();

                // An invalid version is caught before any environment change, so the agent is
                // simply resumed and the update reported as failed.
                if (!IsVersionValid(productSettings.GetUpdaterParams().NewVersion))
                {
                    installContext.SetProductName(productSettings.GetUpdaterParams().ZipFile);
                    await stateStore.ResumeAgentAfterUpdate("Update verification failed");
                    return ErrorCode.UpdateFailed;
                }

                await PreUpdate();

                // Checked after PreUpdate but before the agent is stopped; the exception is caught
                // below, which resumes the agent and returns NotEnoughDiskSpace.
                if (!IsDiskSpaceEnough(out var availableSpace, out var required, productSettings.GetUpdaterParams().Files))
                {
                    log.Warn($"No disk space available for upgrade. Available: {availableSpace} required: {required}");
                    throw new ErrorCodeException("No disk space available for upgrade", ErrorCode.NotEnoughDiskSpace);
                }

                await stateStore.PrepareAsync();
                await RunInstallerAsync();

                installContext.ClearCache();

                // Services are created only for products that KnownProducts recognises; other
                // products skip straight to PostUpdate.
                if (KnownProducts.IsKnownProduct(productSettings.ProductFullName))
                {
                    await CreateServices();
                }

                await PostUpdate();

                installContext.SetProductName(productSettings.GetUpdaterParams().ZipFile);
            }
            catch (ErrorCodeException ex)
            {
                // ErrorCodeException carries its own code, so the specific failure reason is
                // returned; unlike the general handler, this path does not reset the product name.
                await stateStore.ResumeAgentAfterUpdate(ex.Message);
                return ex.GetErrorCode();
            }
            catch (Exception ex)
            {
                installContext.SetProductName(productSettings.GetUpdaterParams().ZipFile);
                log.Error(ex, "Update failed due to unknown reason");
                log.Info("trying to start agent which is possibly corrupted");
                await stateStore.ResumeAgentAfterUpdate("Agent installation failed due to unknown reason.");
                return ErrorCode.UpdateFailed;
            }

            // Reached only on success and outside the try, so an exception from these two calls is
            // not converted into an ErrorCode.
            ShortcutReconciler.ReconcileInBackground(productSettings.GetUpdaterParams().InstallationDirectory);
            await stateStore.ResumeAgent();

            return ErrorCode.Success;
        }

        private async Task PreUpdate()
        {
            log.Info("Starting pre update");
            await environment.PrepareForUpdateAsync();
        }

        /// <summary>
        /// Steps run in order, and an exception skips the remaining ones; it is logged and
        /// swallowed so the rebranding uninstall still continues. A true result from
        /// CheckForUpdatesAsync(true) is logged as deletion deferred to the next reboot.
        /// </summary>
        private async Task RemoveLegacyLeftovers()
        {
            try
            {
                environment.CleanupLegacyRegistry();
                environment.CleanupLegacyServices();
                if (await installContext.CheckForUpdatesAsync(true))
                {
                    log.Warn("Rebranding uninstall: some legacy files are deleted on the next reboot");
                }

                await environment.CleanupOldProduct();
                await environment.CleanupSystemSettings();
            }
            catch (Exception ex)
            {
                log.Error(ex, "Rebranding uninstall: removing the legacy leftovers failed; continuing to phase C");
            }
        }

        /// <summary>
        /// A failure to resume is only logged, so an abort never throws from the caller's error
        /// path.
        /// </summary>
        private async Task RebrandingAbort(string reason)
        {
            try
            {
                await stateStore.ResumeAgentAfterUpdate("Rebranding aborted: " + reason);
            }
            catch (Exception ex)
            {
                log.Warn(ex, "Failed to resume the legacy agent after a rebranding abort");
            }
        }

        /// <summary>
        /// Pre-flight checks for the downgrade uninstall. Returns a failure result
        /// when the uninstall cannot proceed cleanly, otherwise null (proceed).
        /// </summary>
        private async Task<ErrorCode?> DowngradePreFlight()
        {
            var exportFile = GetExportFilePath();
            // Without an export there is nothing to restore after the downgrade, so this fails
            // before the agent is touched.
            if (!File.Exists(exportFile))
            {
                log.Error($"Downgrade pre-flight: no export at '{exportFile}'; refusing to uninstall with nothing to restore");
                return await FailWithResultAsync("missing downgrade export", "backup");
            }

            log.Info("Downgrade pre-flight: stopping agent before verify probes");
            try
            {
                await stateStore.PrepareAsync();
            }
            catch (Exception ex)
            {
                log.Warn(ex, "Downgrade pre-flight: failed to stop agent");
                // A failed stop is tolerated only when a reboot is allowed; otherwise the
                // uninstall is refused.
                if (!IsRebootAllowed())
                {
                    return await FailWithResultAsync("could not stop agent", "verification");
                }
            }

            // Both flags default to false, so a probe that throws is handled by the catch below
            // rather than read as a pass.
            var canUnloadNetfilter = false;
            var canLockFiles = false;
            try
            {
                canUnloadNetfilter = await environment.CanUnloadNetfilterAsync();
                canLockFiles = installContext.CanLockFiles(null);
            }
            catch (Exception ex)
            {
                log.Warn(ex, "Downgrade pre-flight: verify probe failed");
                if (IsRebootAllowed())
                {
                    return null;
                }

                return await FailWithResultAsync("verify probe failed", "verification");
            }

            log.Info(
                $"Downgrade pre-flight: canUnloadNetfilter={canUnloadNetfilter}, " +
                $"canLockFiles={canLockFiles}, allowReboot={IsRebootAllowed()}");

            // Either probe failing means a clean uninstall needs a reboot. For example,
            // canUnloadNetfilter=true and canLockFiles=false with reboot disallowed fails with
            // "verification".
            if (!canUnloadNetfilter || !canLockFiles)
            {
                if (IsRebootAllowed())
                {
                    log.Info(
                        "Downgrade pre-flight predicts a reboot; AllowReboot set, proceeding with uninstall");
                    return null;
                }

                return await FailWithResultAsync("clean uninstall requires a reboot", "verification");
            }

            return null;
        }
    }
}
