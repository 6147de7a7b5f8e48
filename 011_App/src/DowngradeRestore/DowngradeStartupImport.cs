using System;
using System.Collections.Generic;
using System.IO;
using ConfigurationImporter;
using DowngradeFiles;
using Errors;
using DorlaTor.Core.Updater;
using NLog;

namespace DowngradeRestore
{
    /// <summary>
    /// Startup counterpart of the auto-downgrade feature: when the export file is present,
    /// its configuration is restored.
    /// </summary>
    internal static class DowngradeStartupImport
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Restores the configuration from the downgrade export when that file exists, saves the
        /// <see cref="DowngradeResult"/> and always deletes the export file.
        /// </summary>
        public static void ImportDowngradeExport()
        {
            string exportPath = DowngradeConstants.GetExportPath(DorlaTor.Core.DorlaTorProcess.ProductName);
            if (!File.Exists(exportPath)) return;

            // Reason stays null on success; the catches below set it to "format" or "install" so
            // the saved result tells which path failed.
            DowngradeResult result = new DowngradeResult();
            try
            {
                Logger.Info("[DowngradeStartupImport] Downgrade export found at " + exportPath + "; restoring configuration");
                result.UnrestorableFields = new List<string>(ConfigurationRestorer.RestoreFromExport(exportPath));
                result.Succeeded = true;
                Logger.Info("[DowngradeStartupImport] Restore completed");
            }
            catch (RecoveryException e)
            {
                Logger.Error(e, "[DowngradeStartupImport] Restore refused: incompatible export format");
                result.Reason = "format";
            }
            catch (Exception e)
            {
                Logger.Error(e, "[DowngradeStartupImport] Restore failed; users will have to sign in again");
                result.Reason = "install";
            }
            finally
            {
                // Runs on every outcome, so a result is always saved and the export is removed
                // even after a failed restore, which stops the same export being retried on the
                // next start.
                result.Save(DorlaTor.Core.DorlaTorProcess.ProductName);
                DowngradeFileUtils.DeleteIfExists(exportPath);
            }
        }
    }
}
