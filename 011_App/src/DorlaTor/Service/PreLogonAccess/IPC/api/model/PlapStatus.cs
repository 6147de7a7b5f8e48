namespace DorlaTor.Service.PreLogonAccess.IPC.api.model
{
    /// <summary>
    /// Progress of a pre-logon (PLAP) sign-in as reported to the logon screen provider: the
    /// authentication, sign-in and VPN steps, then the failures each step can end in. Reports
    /// carry it as a number, in this order.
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
