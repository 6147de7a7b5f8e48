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
    }
}
