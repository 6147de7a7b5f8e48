using System;

namespace DorlaTor.Core.InterProcCommunication
{
    /// <summary>
    /// A failed connection attempt and why it failed.
    /// </summary>
    public class ConnectionAttemptException : Exception
    {
        public ConnectionAttemptException(ConnectionAttemptErrorCode errorCode, Exception innerException)
            : base("Connection attempt failed: " + errorCode, innerException)
        {
            ErrorCode = errorCode;
        }

        public ConnectionAttemptErrorCode ErrorCode { get; }
    }
}
