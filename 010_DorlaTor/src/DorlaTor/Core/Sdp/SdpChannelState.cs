namespace DorlaTor.Core.Sdp
{
    /// <summary>
    /// States of the SDP channel.
    /// </summary>
    public enum SdpChannelState
    {
        Closed,
        Opening,
        Open,
        Closing,
        Error,

        // The same states under the other names the callers use.
        Opened = Open,
        Connected = Open,
        Authenticated = Open,
        Connecting = Opening,
    }
}
