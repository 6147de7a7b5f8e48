namespace DorlaTor.Core.EventReporters
{
    /// <summary>
    /// A sign-in step that failed, as the login events report it.
    /// Reported through <see cref="ErrorExtractor"/>: the member's name is the error code.
    /// </summary>
    public enum LoginReportError
    {
        DeviceCertificateRegisterFailed,
    }
}
