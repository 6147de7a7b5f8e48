namespace ThreadSafeFlags
{
    /// <summary>
    /// The flags a FlagStore keeps.
    /// </summary>
    public enum ChannelFlag
    {
        QUICK_SERVICE_RESTART_LOGIN_FIX
    }
}
