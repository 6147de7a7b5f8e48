namespace OpenVpnControl
{
    /// <summary>
    /// What the OpenVPN management connection is waiting for after a command: nothing, the quit
    /// (SIGTERM) to take effect, the hold release, the log, log all or log history answer, or the
    /// state answer.
    /// </summary>
    public enum OpenVpnState
    {
        None,
        QuitWait,
        HoldReleaseWait,
        LogWait,
        LogAllWait,
        LogHistoryWait,
        StateWait,
    }
}
