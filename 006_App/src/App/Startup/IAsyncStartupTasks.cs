using System.Threading.Tasks;
using DorlaTor.Core.Updater;

namespace App.Startup
{
    /// <summary>
    /// The agent's processes and services as the updater stops, kills, resumes and removes them
    /// (AgentServiceManager.cs).
    /// </summary>
    public interface IAsyncStartupTasks
    {
        /// <summary>Kills the processes running from this exact path.</summary>
        Task DownloadAsync(string exePath);

        /// <summary>Stops the UI, the services and the host processes; throws when a service cannot be stopped.</summary>
        Task PrepareAsync();

        /// <summary>Kills the main agent service's process.</summary>
        Task KillMainAgent();

        /// <summary>Starts the UI after a successful update.</summary>
        Task ResumeAgent();

        /// <summary>Starts the UI after a failed update, with the error text.</summary>
        Task ResumeAgentAfterUpdate(string error);

        /// <summary>Asks the UI whether the uninstall may go on.</summary>
        Task<ErrorCode> LoadUpdateInfoAsync();

        /// <summary>Stops, removes and unregisters the agent's services and processes.</summary>
        Task<bool> CheckForUpdatesAsync(bool removeData = true);
    }
}
