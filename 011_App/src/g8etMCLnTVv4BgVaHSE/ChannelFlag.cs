namespace g8etMCLnTVv4BgVaHSE
{
    /// <summary>
    /// Flags of the SDP channel that ThreadSafeFlags.FlagStore keeps; the quick-restart login fix
    /// is the one it seeds.
    /// </summary>
    public enum ChannelFlag
    {
        QUICK_SERVICE_RESTART_LOGIN_FIX
    }
}
