/*
 * Names the VPN lifecycle states, from start through authentication and login to connection or
 * error.
 */
namespace VpnCore.Status
{
    public enum VpnStatus
    {
        /// <summary>
        /// Members without explicit values number from 0 here up to 9 for ConnectivityError.
        /// </summary>
        Start,
        Stop,
        Authenticated,
        AuthFailed,
        AuthTimeout,
        LoginSucceeded,
        LoginFailed,
        VpnConnected,
        VpnError,
        ConnectivityError
    }
}
