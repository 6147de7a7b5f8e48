using System.Collections.Generic;

namespace Zenrora.Updater.Migration
{
    // get file list matching a pattern
    public interface IFileListProvider
    {
        /// <summary>
        /// Returns paths matching the recursive glob; read-only so callers cannot alter it.
        /// </summary>
        IReadOnlyList<string> GetFileList(string f_rglob_pattern);

        /// <summary>The files that the export beside the path holds, the set a backup check expects.</summary>
        IEnumerable<string> ListExportFolderFiles(string exportPath);
    }
}
