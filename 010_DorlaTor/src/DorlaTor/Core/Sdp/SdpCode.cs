namespace DorlaTor.Core.Sdp
{
    /// <summary>
    /// Codes of the messages on the SDP channel. Requests go from the agent to the SDP, events
    /// come back.
    /// </summary>
    public enum SdpCode
    {
        // Channel
        ChannelOpenRequest = 100,
        ChannelCloseRequest = 101,
        ChannelStatusRequest = 102,
        Event_Channel_OnUpdate = 110,
        Event_ChannelError_OnUpdate = 111,
        Event_Session_onTimeout = 112,

        // Service connections
        OpenConnectionMessageCode = 200,
        CloseConnectionMessageCode = 201,
        WireGuardConnectionRequest = 202,
        WireGuardConnectionClose = 203,
        ServiceConnection_onUpdate = 210,
        ServiceConnection_onError = 211,

        // Configuration pushed by the SDP
        Event_NetworkConfig_onUpdate = 300,
        GlobalConfig_onUpdate = 301,
        SWGNonSplitDefinitions_onUpdate = 302,
        DPCState_onUpdate = 303,
        VPNConfig_Saver_onUpdate = 304,
        Event_DiagnosticLogsCollection_onTrigger = 305,

        // The same codes under the other names the callers use.
        UPD_CH_STAT = ChannelStatusRequest,
    }
}
