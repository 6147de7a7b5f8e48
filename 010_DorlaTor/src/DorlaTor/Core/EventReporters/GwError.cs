namespace DorlaTor.Core.EventReporters
{
    /// <summary>
    /// Why the gateway could not be reached.
    /// Reported through <see cref="ErrorExtractor"/>: the member's name is the error code.
    /// </summary>
    public enum GwError
    {
        ConnectFailedUnknown,
    }
}
