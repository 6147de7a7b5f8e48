namespace ClientProcess
{
    /// <summary>
    /// Tells the health checks whether the desktop app process is alive and whether its client
    /// was connected and then went away. ServiceMonitor implements it.
    /// </summary>
    public interface IClientProcessMonitor
    {
        bool IsUiProcessAlive();

        bool ClientWasRunningAndStopped();
    }
}
