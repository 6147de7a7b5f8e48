/*
 * Asynchronous contract for checking, downloading and installing updates, with or without a
 * source.
 */
using System.Threading.Tasks;

namespace UpdaterClient
{
    public interface IUpdateClient
    {
        Task CheckForUpdatesAsync();
        Task DownloadAsync(string source);
        Task InstallAsync();
        Task InstallAsync(string source);
    }
}
