/*
 * Declares asynchronous operations to check for, download, apply, cancel and clean up updates,
 * plus setting an update channel and fetching updater parameters.
 */
using System.Threading.Tasks;
using DorlaTor.Core.Updater;

namespace Updates
{
    public interface IUpdateService
    {
        public Task ApplyUpdates(string[] args);
        public Task DownloadUpdate();
        public Task CancelUpdate();
        public Task CleanupUpdates();
        public Task<bool> IsUpdateAvailable();
        public void SetUpdateChannel(string channel);
        public Task<UpdaterParams> GetUpdaterParams();
    }
}
