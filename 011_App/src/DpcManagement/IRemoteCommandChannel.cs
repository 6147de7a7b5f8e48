using System;
using System.Threading.Tasks;
using DpcEvents;

namespace RemoteCommands
{
    /// <summary>
    /// The DPC library as the compliance service and the service host drive it: connect, send the
    /// check command, validate a policy bundle, disconnect, and its events. DpcManager implements it.
    /// </summary>
    public interface IRemoteCommandChannel : IDisposable
    {
        event EventHandler<DpcEventArgs> DpcEvent;

        Task<bool> SendCommandAsync(string tenantId, string deviceId, string sid);

        Task<bool> ValidateAsync(string policyBundleJson);

        Task<bool> DisconnectAsync();

        Task<bool> ConnectAsync();
    }
}
