namespace DorlaTor.Core.EventReporters
{
    /// <summary>
    /// Why the silent SSO sign-in failed.
    /// Reported through <see cref="ErrorExtractor"/>: the member's name is the error code.
    /// </summary>
    public enum SilentSsoError
    {
        Unknown,
    }
}
