/*
 * Declares a contract for controlling a connection: exclusion lists, disconnect and reconnect,
 * connection status, server choice and availability, and updater parameters.
 */
using System.Threading.Tasks;

namespace Management
{
    public interface IVpnManager
    {
        Task UpdateExclusions(string[] exclusions);
        Task DisconnectAsync();
        Task ReconnectAsync();
        Task<bool> IsConnectedAsync();
        void SelectServer(string server);
        bool IsServerAvailable(string server);
        Task<DorlaTor.Core.Updater.UpdaterParams> GetUpdaterParamsAsync();
        bool HasExcludedApps(string[] apps);
    }
}
