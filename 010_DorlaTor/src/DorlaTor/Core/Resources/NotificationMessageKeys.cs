namespace DorlaTor.Core.Resources
{
    /// <summary>
    /// Messages of the errors and notices the service sends to the client. Each member's name is
    /// the resource key the client looks up for the text it shows.
    /// </summary>
    public enum NotificationMessageKeys
    {
        GeneralLoginError,
        ForeignUserLogin,
        PLEASE_LOGIN_AGAIN,
        CertificateRegistrationFailed,
        ServerCertificateInvalid,
        IntegrityCheckFailed,
        TrustedNetworkExternalMessage,
        TrustedNetworkTrustedMessage,
    }
}
