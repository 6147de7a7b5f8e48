using System;

namespace DorlaTor.Core.Sdp
{
    /// <summary>
    /// A stored or refreshed SDP session that can't be used.
    /// </summary>
    public class InvalidSdpSessionException : Exception
    {
        public InvalidSdpSessionException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The access token has expired and the session has no refresh token to renew it with.
    /// </summary>
    public class MissingRefreshTokenException : InvalidSdpSessionException
    {
        public MissingRefreshTokenException(string message) : base(message)
        {
        }
    }
}
