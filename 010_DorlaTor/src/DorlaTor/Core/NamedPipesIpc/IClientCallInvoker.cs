using System;
using System.Threading.Tasks;

namespace DorlaTor.Core.NamedPipesIpc
{
    public interface IClientCallInvoker
    {
        /// <summary>
        /// Calls methodName of the service interface on the server and waits for it to finish.
        /// Throws IpcDisconnectedException when the pipe is down or drops, and
        /// IpcMethodThrownException when the server's handler threw.
        /// </summary>
        Task ExecuteCallAsync(Type interfaceType, string methodName, params object[] args);

        /// <summary>
        /// As ExecuteCallAsync, giving the call's result.
        /// </summary>
        Task<T> ExecuteCallAsync<T>(Type interfaceType, string methodName, params object[] args);

        /// <summary>
        /// Makes subscriber receive the server's callbacks on callbackType.
        /// </summary>
        void Subscribe(Type callbackType, object subscriber);

        void Unsubscribe(Type callbackType, object subscriber);
    }
}
