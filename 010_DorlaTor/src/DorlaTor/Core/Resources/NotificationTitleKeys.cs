namespace DorlaTor.Core.Resources
{
    /// <summary>
    /// Titles of the errors and notices the service sends to the client. Each member's name is the
    /// resource key the client looks up for the text it shows.
    /// </summary>
    public enum NotificationTitleKeys
    {
        LoginError,
        LoginFailed,
        ServerCertificateError,
        IntegrityCheckError,
        DeviceComplianceError,
        TrustedNetworkTitle,
    }
}
