namespace App.Cleanup
{
    /// <summary>
    /// Writes the downgrade export (Downgrade/DowngradeExportService.cs).
    /// </summary>
    public interface IDirectoryRemover
    {
        /// <summary>Writes the export of the current configuration to the path.</summary>
        void DeleteDirectory(string path);

        /// <summary>The entries of the folder, listed as they are read.</summary>
        System.Collections.Generic.IEnumerable<string> ListEntries(string path);

        /// <summary>Deletes the folder with all it holds.</summary>
        void Remove(string path);
    }
}
