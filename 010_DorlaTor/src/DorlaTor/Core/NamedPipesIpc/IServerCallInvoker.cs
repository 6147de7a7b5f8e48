using System;

namespace DorlaTor.Core.NamedPipesIpc
{
    public interface IServerCallInvoker
    {
        /// <summary>
        /// Makes handler serve the calls that clients make on interfaceType; a second
        /// registration for the same interface replaces the first.
        /// </summary>
        void RegisterCallHandler(Type interfaceType, object handler);

        /// <summary>
        /// Calls methodName of callbackType on the subscribers of every connected client. Does
        /// not wait for the clients.
        /// </summary>
        void BroadcastCallback(Type callbackType, string methodName, params object[] args);
    }
}
