namespace App.Cleanup
{
    /// <summary>
    /// Writes the downgrade export (Downgrade/DowngradeExportService.cs).
    /// </summary>
    public interface IDirectoryRemover
    {
        /// <summary>Writes the export of the current configuration to the path.</summary>
        void DeleteDirectory(string path);
    }
}
