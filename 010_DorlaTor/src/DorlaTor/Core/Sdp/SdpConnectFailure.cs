namespace DorlaTor.Core.Sdp
{
    /// <summary>
    /// The last failure to connect through the SDP: the error and the SDP host it happened with.
    /// Each failure is a new object, so readers can tell a new one from one they have seen.
    /// </summary>
    public class SdpConnectFailure
    {
        public SdpConnectFailure(SdpError error, string hostAddress)
        {
            Error = error;
            HostAddress = hostAddress;
        }

        public SdpError Error { get; }

        public string HostAddress { get; }
    }
}
