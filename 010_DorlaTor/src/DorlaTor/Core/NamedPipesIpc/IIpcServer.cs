using System;
using System.Threading.Tasks;

namespace DorlaTor.Core.NamedPipesIpc
{
    public interface IIpcServer : IDisposable
    {
        event EventHandler<ClientConnectedEventArgs> OnClientConnected;

        event EventHandler<ClientConnectedEventArgs> OnClientDisconnected;

        event EventHandler<MessageEventArgs> OnMessage;

        /// <summary>
        /// Completes once the first pipe instance is created after Start; faults when it cannot
        /// be (the name is taken or the pipe cannot be made).
        /// </summary>
        Task InitializationTask { get; }

        void Start();

        void Stop();

        void BroadcastCallback(IpcMessage message);
    }
}
