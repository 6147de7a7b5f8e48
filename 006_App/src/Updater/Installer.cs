/*
 * Runs the updater's install-side entry points: a clean install, the phase C rebranding install,
 * the trigger that starts a rebranding, and a check before uninstalling. Both install paths fetch
 * updater params from installContext and copy them into the shared params in productSettings. They
 * then check the version and the disk space and run InstallAsync with an environment step.
 * Failures become an ErrorCode tagged "disk" or "install", through FinalizeDowngradeResult or
 * through RecordResult on the marker, and Cancelled is returned without that step. Rebranding
 * progress is kept in a DowngradeState marker read by the state product name.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using App.UpdateInfo;
using Enums;
using Exceptions;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Updater;
using static DorlaTor.Core.Updater.ErrorCode;

namespace Updater
{
    public partial class UpdateRunner : IUpdateInfoSource
    {
        /// <summary>
        /// Returns Success or an error code; when rebranding, a pending result or a marker of kind
        /// "rebranding" ends the call before any install work is done.
        /// </summary>
        public async Task<ErrorCode> AllSet()
        {
            try
            {
                log.Info("Starting clean install");
                // The product name is filled only when empty, so the checks below have a name; the
                // fetched params overwrite it later either way.
                if (string.IsNullOrEmpty(productSettings.GetUpdaterParams().ProductName))
                {
                    productSettings.GetUpdaterParams().ProductName = DorlaTorProcess.ProductName;
                }

                if (!IsRebranding())
                {
                    // Outside a rebranding, leftover rebranding state is cleared so a later run
                    // cannot resume it.
                    ResetRebrandingState();
                }
                else
                {
                    // A stored result wins over a marker, so a rebranding that already finished
                    // reports its outcome instead of running again.
                    ErrorCode? rebrandingOutcome = GetPendingRebrandingResult();
                    if (rebrandingOutcome.HasValue)
                    {
                        return rebrandingOutcome.Value;
                    }

                    // The null-conditional check treats a missing marker like any other kind, so
                    // the flow falls through to a fresh install.
                    DowngradeState marker = DowngradeState.Read(GetStateProductName());
                    if (marker?.Kind == "rebranding")
                    {
                        return await ContinueFromStateAsync(marker);
                    }
                }

                UpdaterParams microsoftLlcParams = await installContext.GetUpdaterParamsAsync();
                if (microsoftLlcParams == null)
                {
                    return FinalizeDowngradeResult(Failed, "install");
                }
                // Later steps read productSettings, not the fetched object, so these copies must
                // happen before the version, disk-space and install steps.
                productSettings.GetUpdaterParams().ZipFile = microsoftLlcParams.ZipFile;
                productSettings.GetUpdaterParams().Files = microsoftLlcParams.Files;
                productSettings.GetUpdaterParams().NewVersion = microsoftLlcParams.NewVersion;
                productSettings.GetUpdaterParams().InstallationDirectory = microsoftLlcParams.InstallationDirectory;
                productSettings.GetUpdaterParams().ProductName = microsoftLlcParams.ProductName;
                if (IsRebranding())
                {
                    // When rebranding, the running process's directory replaces the fetched one,
                    // unless it is blank or only whitespace.
                    string branchedDirectory = DorlaTorProcess.GetInstallationDirectory();
                    if (!string.IsNullOrWhiteSpace(branchedDirectory))
                    {
                        productSettings.GetUpdaterParams().InstallationDirectory = branchedDirectory;
                    }
                }
                if (!IsVersionValid(productSettings.GetUpdaterParams().NewVersion))
                {
                    return FinalizeDowngradeResult(Failed, "install");
                }
                // The available and required byte counts are used only in the warning.
                if (!IsDiskSpaceEnough(out ulong installAvailable, out ulong installRequired, productSettings.GetUpdaterParams().Files))
                {
                    log.Warn($"No disk space available for installation. Available: {installAvailable} required: {installRequired}");
                    return FinalizeDowngradeResult(NotEnoughDiskSpace, "disk");
                }

                await InstallAsync(environment.InstallComponentsAsync);
                installContext.SetProductName(productSettings.GetUpdaterParams().ZipFile);
                installContext.ClearCache();
                // The rebranding result replaces Success, so the caller sees how the rebranding
                // went and not the plain install.
                if (IsRebranding())
                {
                    await PrepareRebrandingAsync();
                    return await RunRebrandingAsync();
                }
                return Success;
            }
            catch (Exception exception) when (exception is ErrorCodeException setupException)
            {
                log.Warn(setupException, "Install failed: ");
                // Cancelled skips FinalizeDowngradeResult; every other code is finalized, with
                // NotEnoughDiskSpace tagged "disk" and the rest "install".
                if (setupException.GetErrorCode() == Cancelled)
                    return setupException.GetErrorCode();
                string operation = setupException.GetErrorCode() == NotEnoughDiskSpace ? "disk" : "install";
                return FinalizeDowngradeResult(setupException.GetErrorCode(), operation);
            }
            catch (Exception e)
            {
                // Any other exception is reduced to Failed with the "install" tag.
                log.Error(e, "Install failed due to unknown reason");
                return FinalizeDowngradeResult(Failed, "install");
            }
        }

        /// <summary>
        /// Every exit except Cancelled goes through RecordResult, so the marker carries the outcome
        /// for whoever resumes the rebranding.
        /// </summary>
        public async Task<ErrorCode> InstallRebrandingAsync(DowngradeState marker)
        {
            try
            {
                log.Info("Starting rebranding install (phase C)");

                // The lock state of the legacy data root is saved before anything can fail, so a
                // resumed run still sees it.
                marker.DataRootsRelocated = installContext.IsDataRootLocked(marker.LegacyProductName);
                marker.Save();

                UpdaterParams microsoftLlcParams = await installContext.GetUpdaterParamsAsync();
                if (microsoftLlcParams == null)
                {
                    return RecordResult(marker, Failed, "install");
                }

                productSettings.GetUpdaterParams().ZipFile = microsoftLlcParams.ZipFile;
                productSettings.GetUpdaterParams().Files = microsoftLlcParams.Files;
                productSettings.GetUpdaterParams().NewVersion = microsoftLlcParams.NewVersion;
                productSettings.GetUpdaterParams().ProductName = microsoftLlcParams.ProductName;
                // Unlike AllSet, the fetched InstallationDirectory is never used here; a blank
                // process directory falls back to the Program Files folder.
                string branchedDirectory = DorlaTorProcess.GetInstallationDirectory();
                productSettings.GetUpdaterParams().InstallationDirectory = !string.IsNullOrWhiteSpace(branchedDirectory)
                    ? branchedDirectory
                    : GetProgramFilesInstallFolder();

                if (!IsVersionValid(productSettings.GetUpdaterParams().NewVersion))
                {
                    return RecordResult(marker, Failed, "install");
                }

                if (!IsDiskSpaceEnough(out ulong availableBytes, out ulong requiredBytes, productSettings.GetUpdaterParams().Files))
                {
                    log.Warn($"No disk space available for installation. " +
                         $"Available: {availableBytes} required: {requiredBytes}");
                    return RecordResult(marker, NotEnoughDiskSpace, "disk");
                }

                // PrepareAsync is used instead of InstallComponentsAsync, and the cache is not
                // cleared before the install is completed.
                await InstallAsync(environment.PrepareAsync);
                installContext.SetProductName(productSettings.GetUpdaterParams().ZipFile);

                return await CompleteRebrandingInstallAsync(marker);
            }
            catch (Exception exception) when (exception is ErrorCodeException setupException)
            {
                log.Warn(setupException, "Rebranding install failed: ");
                if (setupException.GetErrorCode() == Cancelled)
                    return setupException.GetErrorCode();
                string operation = setupException.GetErrorCode() == NotEnoughDiskSpace ? "disk" : "install";
                return RecordResult(marker, setupException.GetErrorCode(), operation);
            }
            catch (Exception e)
            {
                log.Error(e, "Rebranding install failed due to unknown reason");
                return RecordResult(marker, Failed, "install");
            }
        }

        /// <summary>
        /// Success means only that phase B was started, not that the rebranding finished.
        /// </summary>
        public async Task<ErrorCode> TriggerRebrandingAsync()
        {
            log.Info($"Rebranding trigger: running as '{GetProductName()}', built as '{GetBuiltProductName()}'");
            ApplyLegacyProductName();

            // An existing marker means a rebranding is already running; the call returns Failed
            // without HandleFailureAsync, so that state is left as it is.
            if (DowngradeState.Read(GetStateProductName()) != null)
            {
                log.Warn("Rebranding trigger: a rebranding is already in flight; leaving it alone");
                return Failed;
            }

            try
            {
                // A failed runtime install stops the trigger before any binaries are staged.
                await InstallDotNetRuntimeAsync();
            }
            catch (Exception e)
            {
                log.Warn(e, "Rebranding trigger: could not install the .NET runtime");
                return await HandleFailureAsync("could not install the .NET runtime");
            }

            // The binaries are staged under the same state product name that the working directory
            // below is built from.
            if (!installerLocator.StageMigrationBinaries(DorlaTorProcess.ExeDir, productSettings.GetUpdaterParams().ZipFile, GetStateProductName()))
            {
                return await HandleFailureAsync("could not stage the migration binaries");
            }

            ProcessExecutionDetails executionDetails = default;
            string clientPath = Path.Combine(DowngradeConstants.GetWorkingDirectory(GetStateProductName()), "Zenrora.Updater.exe");
            // Phase B runs as an uninstall flagged REBRAND=1 and CHAIN_INSTALL=1; executionDetails
            // is filled by ref but not read afterward.
            if (!ProcessExtensions.TryExecute(clientPath, new object[] { "/uninstall", "REBRAND=1", "CHAIN_INSTALL=1" }, ref executionDetails))
            {
                return await HandleFailureAsync("could not spawn phase B");
            }

            log.Info("Rebranding trigger: phase B spawned");
            return Success;
        }

        public async Task<ErrorCode> BeforeUninstall()
        {
            try
            {
                log.Info("Starting before-uninstall check");
                // The loaded update-info code is passed through as is; any exception becomes
                // Failed.
                return await stateStore.LoadUpdateInfoAsync();
            }
            catch (Exception e)
            {
                log.Warn(e, "Before-uninstall check failed due to unknown reason");
                return Failed;
            }
        }
    }
}
