using DorlaTor.Core.Ipc.Model;

namespace SilentSsoLogin
{
    public enum SsoLoginOutcome
    {
        Failed,
        Success,
        /// <summary>The OS user is not known to the identity provider.</summary>
        NotIdpUser
    }

    /// <summary>Outcome of a silent SSO login; LoginResult is set when the service answered.</summary>
    public class SsoLoginResult
    {
        public SsoLoginOutcome Outcome { get; set; }

        public LoginCallResult LoginResult { get; set; }
    }
}
