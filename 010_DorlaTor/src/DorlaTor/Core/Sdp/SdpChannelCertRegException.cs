using DorlaTor.Core.WebApiInterface;
using System;
using System.Net;

namespace DorlaTor.Core.Sdp
{
    /// <summary>
    /// Registering the device's certificates for the SDP channel failed.
    /// </summary>
    public class SdpChannelCertRegException : Exception
    {
        public SdpChannelCertRegException(Exception innerException)
            : base("Registering the device certificates for the SDP channel failed", innerException)
        {
        }

        /// <summary>
        /// The status the backend answered with; null when no answer came or the failure was not
        /// the backend's.
        /// </summary>
        public HttpStatusCode? HttpStatus => (InnerException as HttpClientException)?.HttpStatus;
    }
}
