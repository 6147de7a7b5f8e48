/*
 * Declares the updater's operations: checking for, downloading and installing updates, setting the
 * installer path, and getting UpdaterParams.
 */
using System.Threading.Tasks;
using DorlaTor.Core.Updater;


namespace Zenrora.Updater.Services
{
    public interface IUpdaterService
    {
        Task RunAsync(string[] args);
        Task InitializeAsync();
        Task DownloadUpdateAsync();
        Task InstallUpdateAsync();
        Task<bool> CheckForUpdateAsync();
        void SetInstallerPath(string path);
        Task<UpdaterParams> GetUpdaterParamsAsync();
    }
}
