/*
 * Declares a Windows service host: start and stop, pre-shutdown, power and session events, power
 * listeners receiving IdleStateChangedEventArgs, a running flag, exit code and poll interval.
 */
using System;
using System.ServiceProcess;
using System.Threading.Tasks;
using IdleEvents;

namespace WindowsServiceHost
{
    public interface IWindowsServiceHost
    {
        void AddPowerListener(EventHandler<IdleStateChangedEventArgs> handler);
        void RemovePowerListener(EventHandler<IdleStateChangedEventArgs> handler);
        Task StartAsync();
        Task StopAsync();
        void HandlePreShutdown();
        /// <summary>
        /// PowerBroadcastStatus and SessionChangeReason are the System.ServiceProcess types that
        /// ServiceBase passes to its power and session overrides.
        /// </summary>
        void OnPowerEvent(PowerBroadcastStatus powerStatus);
        void OnSessionChange(SessionChangeReason reason);
        bool IsRunning();
        void SetRunning(bool running);
        int GetExitCode();
        void SetExitCode(int exitCode);
        TimeSpan GetPollInterval();
        bool CanHandlePowerEvents();
    }
}
