using System;

namespace DorlaTor.Core.Sdp
{
    /// <summary>
    /// The SDP server's certificate was not accepted.
    /// </summary>
    public class SdpChannelServerCertificateException : Exception
    {
        public SdpChannelServerCertificateException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
