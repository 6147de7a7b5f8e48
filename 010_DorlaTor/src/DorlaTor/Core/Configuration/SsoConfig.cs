using Newtonsoft.Json;

namespace DorlaTor.Core.Configuration
{
    /// <summary>
    /// The single sign-on settings of a tenant: the identity provider's authority and the client
    /// ids the agent signs in with (sso-config.json: "client_id", "auth0_client_id").
    /// </summary>
    public class SsoConfig
    {
        public string Auth { get; set; }

        [JsonProperty("client_id")]
        public string SsoClientId { get; set; }

        [JsonProperty("auth0_client_id")]
        public string Auth0ClientId { get; set; }

        /// <summary>
        /// A config without a client id cannot sign in; the installer's and the restored
        /// sso-config.json carry no authority.
        /// </summary>
        public bool IsComplete()
        {
            return !string.IsNullOrEmpty(SsoClientId);
        }
    }
}
