using System;

namespace DorlaTor.Core.NamedPipesIpc
{
    public class MessageEventArgs : EventArgs
    {
        internal MessageEventArgs(IpcMessage message, IpcConnection connection)
        {
            Message = message;
            Connection = connection;
        }

        public IpcMessage Message { get; }

        /// <summary>
        /// The client the message came from; a reply goes back on it.
        /// </summary>
        internal IpcConnection Connection { get; }
    }
}
