namespace App.Staging
{
    /// <summary>
    /// Copies the updater (and the package) into the product's downgrade working directory, from
    /// where the rebranding's next phase and the boot hook run them (App/Staging/UpdateStager.cs).
    /// </summary>
    public interface IUpdateStager
    {
        /// <summary>Copies the updater; returns the staged copy's path, or null when the copy fails.</summary>
        string StageLegacyUpdater(string updaterPath, string productName);

        /// <summary>Copies the updater from the folder and the package; false when a copy fails.</summary>
        bool StageMigrationBinaries(string updaterDirectory, string zipFile, string productName);

        /// <summary>
        /// Runs the staged updater's configuration export; true when it did not succeed, with the
        /// code it ended with.
        /// </summary>
        bool StagedConfigBackupFailed(out DorlaTor.Core.Updater.ErrorCode result);
    }
}
