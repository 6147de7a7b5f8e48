namespace DorlaTor.Core.EventReporters
{
    /// <summary>
    /// A device posture (DPC) failure.
    /// Reported through <see cref="ErrorExtractor"/>: the member's name is the error code.
    /// </summary>
    public enum DpcError
    {
        LoadLibraryFailed,
        GetPolicyFailedUnknown,
        NON_COMPLIANT,
    }
}
