namespace RecoveryControl
{
    /// <summary>
    /// Told by the tunnel controller when the VpnHost reports the handshake and when a recoverable
    /// error hits the tunnel; the argument says whether the link ever came up (reconnect) or not
    /// (fall back to restricted). WireGuardConnection implements it.
    /// </summary>
    public interface IRecoveryController
    {
        void NotifyHandshakeReceived();

        void SetEnabled(bool handshakeEverReceived);
    }
}
