using System;
using AgentConfiguration;

namespace SessionMonitoring
{
    /// <summary>
    /// The service's log level as the service host, the VpnHost bridge and the profile manager
    /// drive it. LogLevelService implements it; SessionId is the effective severity and Faulted is
    /// raised when it changes.
    /// </summary>
    public interface ISessionMonitor
    {
        event EventHandler Connected;

        event EventHandler<string> Faulted;

        string SessionId { get; }

        void Refresh();

        void SetLocationStatus(AgentConfig request);

        /// <summary>
        /// Starts the seven-day TRACE window.
        /// </summary>
        void Close();

        /// <summary>
        /// Ends the TRACE window early.
        /// </summary>
        void Open();
    }
}
