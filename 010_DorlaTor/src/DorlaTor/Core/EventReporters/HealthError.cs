namespace DorlaTor.Core.EventReporters
{
    /// <summary>
    /// Why the connection health probes found the tunnel unhealthy.
    /// Reported through <see cref="ErrorExtractor"/>: the member's name is the error code.
    /// </summary>
    public enum HealthError
    {
        ProcessCrash,
        StaleRoute,
        Handshake,
        UiProcessMissing,
        WgHostMissingProcess,
        StuckConnecting,
    }
}
