using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Updater;

namespace Updater
{
    using DowngradeState = DorlaTor.Core.Updater.DowngradeState;

    /// <summary>
    /// The members the six pieces of the core call and none of them holds: the state key, the
    /// elevation check, the call-type flags, the downgrade marker and result, and the steps of the
    /// update around the file copy.
    /// </summary>
    public partial class UpdateRunner
    {
        /// <summary>The product the downgrade state, result and boot hook are kept under: the built product.</summary>
        private string GetStateProductName() => GetBuiltProductName();

        /// <summary>Elevated: an administrator token on Windows, root elsewhere.</summary>
        protected virtual bool IsElevated() => Environment.IsPrivilegedProcess;

        private bool IsDowngrade() => productSettings.GetUpdaterParams().HasCallTypeFlag("DOWNGRADE=1");

        private bool IsRebootAllowed() => productSettings.GetUpdaterParams().HasCallTypeFlag("ALLOW_REBOOT=1");

        /// <summary>A downgrade to the legacy product (TARGET_PRODUCT=Zenrora).</summary>
        private bool IsLegacyTarget()
        {
            return IsDowngrade() && string.Equals(productSettings.GetUpdaterParams().GetCallTypeSetting("TARGET_PRODUCT"),
                LegacyProductName.PRODUCT_NAME, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The export file: the one the command names, else the product's default.</summary>
        private string GetExportFilePath()
        {
            return productSettings.GetUpdaterParams().ExportPath ?? DowngradeConstants.GetExportPath(GetStateProductName());
        }

        /// <summary>Clears the downgrade marker and deletes the export at the path (none when null).</summary>
        private void ClearDowngradeMarker(string exportPath)
        {
            DowngradeState.Delete(GetStateProductName());
            if (!string.IsNullOrEmpty(exportPath) && File.Exists(exportPath))
            {
                File.Delete(exportPath);
            }
        }

        /// <summary>Leaves the downgrade's outcome, with the export fields that were not restored, for the agent to report.</summary>
        private void SaveDowngradeOutcome(bool succeeded, string reason, IReadOnlyList<string> unrestoredFields)
        {
            new DowngradeResult
            {
                Succeeded = succeeded,
                Reason = reason,
                DataRootsRelocated = AreDataRootsRelocated(),
                UnrestoredFields = unrestoredFields
            }.Save(GetStateProductName());
        }

        /// <summary>Whether the marker records the legacy data roots as moved.</summary>
        private bool AreDataRootsRelocated() => DowngradeState.Read(GetStateProductName())?.DataRootsRelocated ?? false;

        /// <summary>A downgrade uninstall needs the marker a finished backup left.</summary>
        private bool DowngradePreconditionsMet()
        {
            var state = DowngradeState.Read(GetStateProductName());
            if (state?.Phase != DowngradePhase.BackupCompleted)
            {
                log.Error($"Downgrade uninstall refused: the configuration backup is not completed (phase {state?.Phase.ToString() ?? "none"})");
                return false;
            }

            return true;
        }

        /// <summary>Records the uninstall's outcome on the downgrade marker the boot hook resumes from.</summary>
        private void ReportOutcome(ErrorCode result)
        {
            DowngradeState state = DowngradeState.Read(GetStateProductName());
            state.UpdateResult = result;
            state.Save();
        }

        /// <summary>
        /// The legacy build is still to be removed: its service is neither gone nor marked for
        /// deletion once WaitForLegacyServiceGoneAsync has waited for it (the check of its one
        /// caller, IsLegacyMarkedForDeleteAsync).
        /// </summary>
        private bool BuildNeedsElevation() => !WaitForLegacyServiceGoneAsync().GetAwaiter().GetResult();

        private void FinalizeLegacyTarget()
        {
            installContext.ResetState();
        }

        /// <summary>The executable the boot hook resumes: the staged updater, else the updater in the recorded folder.</summary>
        private string GetResumeUpdaterPath(string installDirectory)
        {
            string staged = DowngradeConstants.GetStagedUpdaterPath(GetStateProductName());
            return File.Exists(staged) || string.IsNullOrEmpty(installDirectory)
                ? staged
                : Path.Combine(installDirectory, LegacyProductName.UPDATER_FILE);
        }

        /// <summary>A resume marker while the agent is registered: the downgrade it would resume was overtaken.</summary>
        private bool BootTaskWinsOverLeftovers()
        {
            var state = DowngradeState.Read(GetStateProductName());
            return (state?.Phase == DowngradePhase.AwaitingBinary || state?.Phase == DowngradePhase.AwaitingReboot)
                && ServiceHelper.QueryServiceExists(DorlaTorProcess.MainServiceName) == true;
        }

        /// <summary>Deletes a downgrade working directory no marker refers to.</summary>
        private void CleanLeftovers()
        {
            string directory = DowngradeConstants.GetWorkingDirectory(GetStateProductName());
            if (DowngradeState.Read(GetStateProductName()) != null || !Directory.Exists(directory))
            {
                return;
            }

            try
            {
                Directory.Delete(directory, true);
                log.Info($"Deleted the downgrade leftovers in '{directory}'");
            }
            catch (Exception e)
            {
                log.Warn(e, $"Cannot delete the downgrade leftovers in '{directory}'");
            }
        }

        /// <summary>
        /// The extracted update must be signed like the installed files and carry the version the
        /// parameters name.
        /// </summary>
        private bool IsVersionValid(string version)
        {
            string extractedDirectory = DorlaTorProcess.GetExtractedUpdateDirectory();
            foreach (FileToValidate installed in GetFilesToValidate())
            {
                var candidate = new FileToValidate
                {
                    FileName = Path.Combine(extractedDirectory, Path.GetFileName(installed.FileName)),
                    IssuedTo = installed.IssuedTo
                };
                if (!ValidateFileCertificate(candidate, out string error))
                {
                    log.Error("Update verification failed: " + error);
                    return false;
                }
            }

            string fileVersion = GetFileVersion(Path.Combine(extractedDirectory, Path.GetFileName(DorlaTorProcess.ServiceExePath)));
            if (!string.IsNullOrEmpty(version) && fileVersion != version)
            {
                log.Error($"Update verification failed: version {fileVersion}, expected {version}");
                return false;
            }

            return true;
        }

        private async Task CreateServices()
        {
            log.Info("Creating services");
            if (!environment.EnsureVpnHostService())
            {
                log.Warn("The VpnHost service was not created, it will be created on the first connect");
            }
        }

        private async Task PostUpdate()
        {
            log.Info("Starting post update");
            await environment.InstallComponentsAsync();
        }

        /// <summary>A rebranding marker left by an earlier run is dropped when no rebranding is due.</summary>
        private void ResetRebrandingState()
        {
            if (DowngradeState.Read(GetStateProductName())?.Kind == "rebranding")
            {
                log.Info("Clearing a stale rebranding marker");
                ClearDowngradeMarker(null);
            }
        }

        /// <summary>The outcome an earlier rebranding run left, or null when there is none.</summary>
        private ErrorCode? GetPendingRebrandingResult()
        {
            var result = DowngradeResult.Read(GetStateProductName());
            if (result?.Kind != "rebranding")
            {
                return null;
            }

            return result.Succeeded ? ErrorCode.Success : ErrorCode.InstallationFailed;
        }

        /// <summary>Records the new install folder before phase B removes the legacy one.</summary>
        private Task PrepareRebrandingAsync()
        {
            EnsureInstallDirectoryRecorded(productSettings.GetUpdaterParams().InstallationDirectory);
            return Task.CompletedTask;
        }

        private Task InstallDotNetRuntimeAsync() => environment.CheckDotnetRuntime();

        /// <summary>Ok when the unzipped update is signed and of the expected version, else the failure code.</summary>
        private ErrorCode VerifyExtractedUpdate(ErrorCode failure)
        {
            return IsVersionValid(productSettings.GetUpdaterParams().NewVersion) ? ErrorCode.Ok : failure;
        }

        /// <summary>Copies the helper into the folder it is deployed from.</summary>
        private void PrepareFwpMigrationHelper(string helperPath, string targetFolder)
        {
            File.Copy(helperPath, Path.Combine(targetFolder, Path.GetFileName(helperPath)), true);
        }

        /// <summary>Runs the helper and waits for it; a defined exit code other than 0 is the result.</summary>
        private Task<ErrorCode> RunMaintenanceHelper(string helperPath)
        {
            ProcessExecutionDetails details = default;
            if (helperPath.TryExecute(Array.Empty<object>(), ref details))
            {
                return Task.FromResult(ErrorCode.Ok);
            }

            return Task.FromResult(details.ExitCode != 0 && Enum.IsDefined(typeof(ErrorCode), details.ExitCode)
                ? (ErrorCode)details.ExitCode
                : ErrorCode.ExecutionFailed);
        }
    }

    /// <summary>Reads a value of the product's registry key.</summary>
    internal static class ProductRegistryValues
    {
        /// <summary>The value as text, or null when the name is null or the value is absent.</summary>
        internal static string GetIfExists(string valueName)
        {
            if (valueName == null || !RegistryManager.ValueExists(DorlaTorProcess.AppKeyName, valueName))
            {
                return null;
            }

            return RegistryManager.GetValue(DorlaTorProcess.AppKeyName, valueName)?.ToString();
        }
    }

    /// <summary>A hidden-string accessor (see HiddenString): not decoded.</summary>
    internal static class CXBhKbw58I
    {
        internal static string wcyHgdICF3 => throw HiddenString.NotDecoded();
    }

    /// <summary>The product's processes.</summary>
    internal static class ProductProcesses
    {
        /// <summary>True while the product's UI or main service is running.</summary>
        internal static bool IsAnyRunning(string productName)
        {
            return Process.GetProcessesByName(productName).Length > 0
                || Process.GetProcessesByName(productName + ".Service").Length > 0;
        }

        /// <summary>
        /// Force-closes the product's UI and main service. The core uses the one call two ways:
        /// awaited, it is true when none runs any more; enumerated, it lists the processes closed.
        /// </summary>
        internal static ForceClose ForceCloseAll(string productName) => new ForceClose(productName);

        internal sealed class ForceClose : IEnumerable<ProcessExecutionDetails>
        {
            private readonly string productName;

            internal ForceClose(string productName) => this.productName = productName;

            public TaskAwaiter<bool> GetAwaiter() => Task.Run(() =>
            {
                _ = this.ToList();
                return !IsAnyRunning(productName);
            }).GetAwaiter();

            /// <summary>Kills each process and waits for its end: its name, exit code 0.</summary>
            public IEnumerator<ProcessExecutionDetails> GetEnumerator()
            {
                foreach (Process process in Process.GetProcessesByName(productName).Concat(Process.GetProcessesByName(productName + ".Service")))
                {
                    process.Kill();
                    process.WaitForExit();
                    yield return new ProcessExecutionDetails { ImageName = process.ProcessName, StandardError = string.Empty };
                }
            }

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }

        /// <summary>Stops the product's main service.</summary>
        internal static bool StopMainService(string productName) => ServiceHelper.StopServiceByName(productName + ".Service");
    }
}
