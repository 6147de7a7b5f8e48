/*
 * Defines checks for a live UI process and for a client that stopped after running.
 */
namespace Ui.Process
{
    public interface IUiProcessMonitor
    {
        bool IsUiProcessAlive();
        bool ClientWasRunningAndStopped();
    }
}
