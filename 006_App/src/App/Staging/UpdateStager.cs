using System;
using System.IO;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Updater;
using NLog;

namespace App.Staging
{
    /// <summary>
    /// Stages under the legacy updater name (Zenrora.Updater.exe), the name the rebranding's phase B
    /// is started by.
    /// </summary>
    public class UpdateStager : IUpdateStager
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public string StageLegacyUpdater(string updaterPath, string productName)
        {
            try
            {
                DowngradeConstants.EnsureWorkingDirectory(productName);
                string stagedPath = DowngradeConstants.GetStagedUpdaterPath(productName);
                File.Copy(updaterPath, stagedPath, overwrite: true);
                Log.Info($"Staged '{updaterPath}' as '{stagedPath}'");
                return stagedPath;
            }
            catch (Exception e)
            {
                Log.Error(e, $"Failed to stage the updater '{updaterPath}'");
                return null;
            }
        }

        public bool StagedConfigBackupFailed(out DorlaTor.Core.Updater.ErrorCode result)
        {
            string productName = DorlaTorProcess.BuiltProductName;
            ProcessExecutionDetails details = default;
            if (DowngradeConstants.GetStagedUpdaterPath(productName).TryExecute(
                new object[] { "/backupconfig:" + DowngradeConstants.GetExportPath(productName) }, ref details))
            {
                result = DorlaTor.Core.Updater.ErrorCode.Ok;
                return false;
            }

            result = details.ExitCode != 0 && Enum.IsDefined(typeof(DorlaTor.Core.Updater.ErrorCode), details.ExitCode)
                ? (DorlaTor.Core.Updater.ErrorCode)details.ExitCode
                : DorlaTor.Core.Updater.ErrorCode.ExecutionFailed;
            return true;
        }

        public bool StageMigrationBinaries(string updaterDirectory, string zipFile, string productName)
        {
            string updaterPath = Path.Combine(updaterDirectory, Path.GetFileName(Environment.ProcessPath ?? DorlaTorProcess.UpdaterExePath));
            if (StageLegacyUpdater(updaterPath, productName) == null)
            {
                return false;
            }

            try
            {
                File.Copy(zipFile, DowngradeConstants.GetStagedContentZipPath(productName), overwrite: true);
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e, $"Failed to stage the package '{zipFile}'");
                return false;
            }
        }
    }
}
