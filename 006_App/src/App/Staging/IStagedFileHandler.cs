namespace App.Staging
{
    /// <summary>
    /// The downgrade boot hook: a boot-triggered task that runs a staged executable
    /// (DowngradeBoot/BootTaskScheduler.cs).
    /// </summary>
    public interface IStagedFileHandler
    {
        bool TryStage(string version, string executablePath, string arguments);

        void Remove(string version);

        /// <summary>Whether the boot hook of the version is registered.</summary>
        bool IsStaged(string version);

        /// <summary>
        /// Copies the updater and the package to where the rescue hook keeps them, then stages the
        /// copied updater with the arguments.
        /// </summary>
        bool TryStageWithRescueCopies(string version, string updaterPath, string rescueUpdaterPath, string packagePath, string rescuePackagePath, string arguments);
    }
}
