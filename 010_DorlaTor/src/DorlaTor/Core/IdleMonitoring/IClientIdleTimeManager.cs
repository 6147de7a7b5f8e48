using System;

namespace DorlaTor.Core.IdleMonitoring
{
    /// <summary>
    /// Keeps the service told how long the signed-in user has been idle, while started.
    /// </summary>
    public interface IClientIdleTimeManager : IDisposable
    {
        void Start();

        void Stop();
    }
}
