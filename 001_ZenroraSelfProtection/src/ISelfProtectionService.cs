/*
 * Lifecycle contract whose Task<bool> results report success. State gives the current
 * ProtectionState.
 */
using System;
using System.Threading.Tasks;
using Zenrora.SelfProtection.Common;

namespace Zenrora.SelfProtection
{
    public interface ISelfProtectionService : IDisposable
    {
        Task<bool> Initialize();

        Task<bool> Uninitialize();

        Task<bool> Start();

        Task<bool> Stop();

        ProtectionState State { get; }
    }
}
