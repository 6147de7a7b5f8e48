using System;

namespace DorlaTor.Core.NamedPipesIpc
{
    /// <summary>
    /// Raised by a call made while the pipe to the server is down, or that the pipe dropped before
    /// its answer came.
    /// </summary>
    public class IpcDisconnectedException : Exception
    {
        public IpcDisconnectedException() : base("The IPC pipe is not connected")
        {
        }

        public IpcDisconnectedException(Exception innerException) : base("The IPC pipe is not connected", innerException)
        {
        }
    }
}
