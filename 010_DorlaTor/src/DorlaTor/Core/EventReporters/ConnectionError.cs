namespace DorlaTor.Core.EventReporters
{
    /// <summary>
    /// A VPN connection failure, as the network events report it.
    /// Reported through <see cref="ErrorExtractor"/>: the member's name is the error code.
    /// </summary>
    public enum ConnectionError
    {
        AuthenticationFailed,
        SplitTunnelingFailed,
    }
}
