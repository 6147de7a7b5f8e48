namespace DorlaTor.Core.EventReporters
{
    /// <summary>
    /// Why the internet probe found no internet.
    /// Reported through <see cref="ErrorExtractor"/>: the member's name is the error code.
    /// </summary>
    public enum InternetStatusError
    {
        InternetConnectionUnreachable,
        DnsResolutionFailed,
    }
}
