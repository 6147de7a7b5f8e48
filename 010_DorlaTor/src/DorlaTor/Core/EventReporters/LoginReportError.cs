namespace DorlaTor.Core.EventReporters
{
    /// <summary>
    /// Why a browser sign-in failed, as the web-client-login-failed event reports it.
    /// </summary>
    public enum LoginReportError
    {
        unknown,
        DeviceCertificateRegisterFailed,
    }
}
