/*
 * Declares the asynchronous lifecycle operations a service exposes, each returning a Task; the
 * interface itself enforces no call order.
 */
using System.Threading.Tasks;

namespace App.Lifecycle
{
    public interface ILifecycleService
    {
        public Task InitializeAsync();

        public Task ShutdownAsync();

        public Task PauseAsync();

        public Task ResumeAsync();

        public Task RefreshAsync();

        public Task StopAsync();
    }
}
