namespace DorlaTor.Core.Configuration
{
    /// <summary>
    /// The single sign-on settings of a tenant: the identity provider's authority and the client
    /// id the agent signs in with.
    /// </summary>
    public class SsoConfig
    {
        public string Auth { get; set; }

        public string SsoClientId { get; set; }

        public bool IsComplete()
        {
            return !string.IsNullOrEmpty(Auth) && !string.IsNullOrEmpty(SsoClientId);
        }
    }
}
