using System;

namespace DorlaTor.Core.NamedPipesIpc
{
    public class ClientConnectedEventArgs : EventArgs
    {
        public ClientConnectedEventArgs(int clientPid)
        {
            ClientPid = clientPid;
        }

        /// <summary>
        /// Process id of the client at the other end of the pipe, as the system reports it; 0
        /// when the system cannot tell.
        /// </summary>
        public int ClientPid { get; }
    }
}
