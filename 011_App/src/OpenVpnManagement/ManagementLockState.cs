namespace OpenVpnManagement
{
    /// <summary>
    /// What the OpenVPN management connection is waiting for after a command: nothing, the
    /// SIGTERM to take effect, the hold release, the log on, log on all or log finish answer, or
    /// the state answer.
    /// </summary>
    public enum ManagementLockState
    {
        None,
        SignalSIGTERM,
        WaitingSignalHoldRelease,
        WaitingLogOn,
        WaitingLogOnAll,
        WaitingLogFinish,
        WaitingStateResponse,
    }
}
