namespace OpenVpnManagement
{
    /// <summary>
    /// The management command whose reply OpenVpnManager awaits; None when no reply is awaited.
    /// </summary>
    internal enum ManagementLockState
    {
        None,
        WaitingLogOnAll,
        WaitingLogOn,
        WaitingLogFinish,
        WaitingStateResponse,
        WaitingSignalHoldRelease,
        SignalSIGTERM,
    }
}
