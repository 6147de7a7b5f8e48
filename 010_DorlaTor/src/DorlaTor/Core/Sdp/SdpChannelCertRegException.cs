using System;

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
    }
}
