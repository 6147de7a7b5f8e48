using System;

namespace ConnectionErrors
{
    /// <summary>
    /// A connection attempt failed; the base of the channel, session, listener and SDP failures.
    /// </summary>
    public class ConnectionFailedException : Exception
    {
        public ConnectionFailedException(string message = null) : base(message)
        {
        }
    }
}
