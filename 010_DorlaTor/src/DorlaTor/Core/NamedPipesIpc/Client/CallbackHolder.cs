using System;
using DorlaTor.Core.NamedPipesIpc;

namespace DorlaTor.Core.Ipc.Client
{
    /// <summary>
    /// Holds the service's callback proxy of one callback interface (calls on it reach every
    /// connected client) and tells its users when a client attaches, so they can send that client
    /// the current state.
    /// </summary>
    public class CallbackHolder<T> where T : class
    {
        public CallbackHolder(T callback, IIpcServer ipcServer)
        {
            Callback = callback;
            ipcServer.OnClientConnected += (sender, e) => CallbackChanged?.Invoke(this, EventArgs.Empty);
        }

        public T Callback { get; }

        /// <summary>The callback under the name the support logs collector reads.</summary>
        public T Proxy => Callback;

        public event EventHandler CallbackChanged;
    }
}
