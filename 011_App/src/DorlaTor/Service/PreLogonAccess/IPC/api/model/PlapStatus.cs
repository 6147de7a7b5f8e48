namespace DorlaTor.Service.PreLogonAccess.IPC.api.model
{
    /// <summary>
    /// The pre-logon (PLAP) flow's status, reported to the credential provider as its number; in the
    /// order PlapStatusExtensions.GetDescription lists them.
    /// </summary>
    public enum PlapStatus
    {
        Authenticating,
        AuthPending,
        Authenticated,
        Login,
        LoggedIn,
        VpnConnecting,
        VpnConnected,
        Error,
        AuthError,
        LoginError,
        VpnError,
        ConnectivityError,
        AuthTimeoutError,
    }
}
