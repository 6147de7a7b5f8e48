namespace PreLoginStates
{
    /// <summary>
    /// Steps of the pre-logon flow (PreLoginStateMachine): authenticate, sign in, bring up the
    /// VPN; Idle before and after, Error on any failure.
    /// </summary>
    public enum PreLoginFlowState
    {
        Idle,
        Authenticate,
        Login,
        Vpn,
        Error,
    }
}
