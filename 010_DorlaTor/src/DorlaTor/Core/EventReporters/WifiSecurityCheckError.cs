namespace DorlaTor.Core.EventReporters
{
    /// <summary>
    /// Why the Wi-Fi security check failed.
    /// Reported through <see cref="ErrorExtractor"/>: the member's name is the error code.
    /// </summary>
    public enum WifiSecurityCheckError
    {
        Unknown,
    }
}
