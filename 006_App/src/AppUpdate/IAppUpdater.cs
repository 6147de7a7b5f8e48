/*
 * Declares the asynchronous contract for an updater: checking for updates, reporting whether one
 * is available, downloading it, installing given update files, setting the download path and
 * returning updater parameters.
 */
using DorlaTor.Core.Updater;

using System.Threading.Tasks;

namespace AppUpdate
{
    /*!
     * @brief       An interface for handling updating.
     */
    public interface IAppUpdater
    {

        Task InstallUpdates(string[] 
            updateFiles
        );

        Task CheckForUpdates();
      

        Task DownloadUpdate();

        Task<bool> IsUpdateAvailable();

        void SetDownloadPath(string
            downloadPath
        );
        Task<UpdaterParams> GetUpdaterParams();
    }
}
