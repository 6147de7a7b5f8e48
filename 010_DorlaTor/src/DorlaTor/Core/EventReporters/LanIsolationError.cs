namespace DorlaTor.Core.EventReporters
{
    /// <summary>
    /// A LAN isolation (LAN blocker) failure.
    /// Reported through <see cref="ErrorExtractor"/>: the member's name is the error code.
    /// </summary>
    public enum LanIsolationError
    {
        DisableFailed,
        InternalError,
        UnExpectedError,
    }
}
