using Newtonsoft.Json;

namespace Authentication
{
    /// <summary>
    /// Credentials for enrollment, serialized with the hyphenated "tenant-token" key.
    /// </summary>
    public class TenantCredentials
    {
        /// <summary>
        /// The tenant token
        /// </summary>
        private string _tenantToken;

        /// <summary>
        /// The email address of the user
        /// </summary>
        private string _email;

        /// <summary>
        /// The tenant token
        /// </summary>
        [JsonProperty("tenant-token")]
        public string TenantToken { get => _tenantToken; set => _tenantToken = value; }
        /// <summary>
        /// The email address of the user
        /// </summary>
        [JsonProperty("email")]
        public string Email { get => _email; set => _email = value; }
    }
}
