using System;

namespace DorlaTor.Core.InterProcCommunication
{
    public static class ConnectionAttemptErrorCodeExtensions
    {
        public static ConnectionAttemptException ToException(this ConnectionAttemptErrorCode errorCode, Exception innerException)
        {
            return new ConnectionAttemptException(errorCode, innerException);
        }
    }
}
