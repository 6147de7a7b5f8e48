using System;
using System.Threading.Tasks;

namespace DorlaTor.Core.NamedPipesIpc
{
    public interface IIpcClient
    {
        /// <summary>
        /// Raised when the first connection is made.
        /// </summary>
        event EventHandler OnConnected;

        /// <summary>
        /// Raised each time the connection drops, and on Dispose while connected.
        /// </summary>
        event EventHandler OnDisconnected;

        /// <summary>
        /// Raised each time the client connects again after a drop.
        /// </summary>
        event EventHandler OnReconnected;

        bool IsConnected { get; }

        /// <summary>
        /// Completes once connected, trying until the server is there.
        /// </summary>
        Task ConnectAsync();

        /// <summary>
        /// Closes the current connection; the client then connects again on its own.
        /// </summary>
        void BreakPipe();
    }
}
