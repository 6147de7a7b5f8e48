using System.Threading.Tasks;
using DorlaTor.Core.Updater;

namespace App.Sessions
{
    /// <summary>
    /// The updater's file work (Updater/AppUpdater.cs): extracting the package, locking, copying
    /// and removing the product's files, relocating data roots.
    /// </summary>
    public interface IUpdateSession
    {
        /// <summary>Extracts the package; null when it is missing or empty.</summary>
        Task<UpdaterParams> GetUpdaterParamsAsync();

        /// <summary>Removes the product's files; true when some were left for deletion at reboot.</summary>
        Task<bool> CheckForUpdatesAsync(bool installFolderOnly = false);

        bool CanLockFiles(string[] files);

        bool CanLockDataRoots(string productName);

        /// <summary>Locks the destination and extracted copies of the update's files.</summary>
        Task ReleaseFileLocksAsync(string[] files);

        /// <summary>Releases the locks.</summary>
        Task SaveStateAsync();

        /// <summary>Copies the locked extracted files over the installed ones.</summary>
        Task BackupDataAsync();

        /// <summary>Deletes one file, logging a failure.</summary>
        void SetProductName(string filePath);

        /// <summary>Places the legacy updater and its UI forwarder in the legacy install folder.</summary>
        void ClearCache();

        /// <summary>Removes what ClearCache placed.</summary>
        void ResetState();

        /// <summary>Moves the legacy product's data roots to the current product's; false when incomplete.</summary>
        bool IsDataRootLocked(string legacyProductName);
    }
}
