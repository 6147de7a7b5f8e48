namespace DorlaTor.Core.Native.Power
{
    /// <summary>The event type of a SERVICE_CONTROL_POWEREVENT (WM_POWERBROADCAST wParam).</summary>
    public enum PBT_POWER_BROADCAST_TYPE : uint
    {
        /// <summary>A registered power setting changed; the event data is a POWERBROADCAST_SETTING.</summary>
        PBT_POWERSETTINGCHANGE = 0x8013,
    }
}
