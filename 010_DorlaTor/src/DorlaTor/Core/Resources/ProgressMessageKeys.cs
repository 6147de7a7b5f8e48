namespace DorlaTor.Core.Resources
{
    /// <summary>
    /// The sign-in and sign-out steps the service reports in LoginState.ProgressMessage. Each
    /// member's name is the resource key the client looks up for the text it shows; the client
    /// shows the key itself when it holds no text under it.
    /// </summary>
    public enum ProgressMessageKeys
    {
        ConnectingToDorlaTor,
        LoggingIn,
        RestoringSession,
        IntegrityFile,
        GettingTunnelDetails,
        ConfigureFirewallStart,
        DeviceSecurityCheck,
        MessagePerformingSecurityCheck,
        MessageDPCCompliant,
        KeyInitiated,
        LoginInComplete,
        CleanUp_UserInformation,
        CleanUp_Protocols,
        CleanUp_Initialize,
        CleanUp_CleanEnvironment,
    }
}
