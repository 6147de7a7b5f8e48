using System;

namespace DorlaTor.Core.InterProcCommunication
{
    /// <summary>
    /// A VPN connection attempt failed; the code says why.
    /// </summary>
    public class ConnectionAttemptException : Exception
    {
        public ConnectionAttemptException(ConnectionAttemptErrorCode errorCode, Exception innerException = null)
            : base("Connection attempt failed: " + errorCode, innerException)
        {
            ErrorCode = errorCode;
        }

        public ConnectionAttemptErrorCode ErrorCode { get; }
    }
}
