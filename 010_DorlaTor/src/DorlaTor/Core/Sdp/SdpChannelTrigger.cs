namespace DorlaTor.Core.Sdp
{
    /// <summary>
    /// Triggers of the SDP channel's state machine.
    /// </summary>
    public enum SdpChannelTrigger
    {
        Open,
        Opened,
        Failed,
        Close,
        Closed,
    }
}
