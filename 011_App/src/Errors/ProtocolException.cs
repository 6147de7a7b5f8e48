using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Errors
{
    /// <summary>
    /// An error that carries a native error code (NativeErrorCode), kept through serialization;
    /// base of ExtendedException.
    /// </summary>
    [Serializable]
    public class ProtocolException : Win32Exception
    {
        public ProtocolException()
        {
        }

        public ProtocolException(string message)
            : base(message)
        {
        }

        public ProtocolException(int errorCode)
            : base(errorCode)
        {
        }

        public ProtocolException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected ProtocolException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
