namespace DorlaTor.Core.EventReporters
{
    /// <summary>
    /// Why a silent SSO sign-in failed, as the silent-sso-failed event reports it.
    /// </summary>
    public enum SilentSsoError
    {
        Failed,
        Unknown,
    }
}
