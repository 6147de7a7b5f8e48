/*
 * Binds the JSON key "web filtering", which contains a space, to a UserProfile.
 */
using Newtonsoft.Json;

namespace WebFiltering
{
    public class WebFilteringPolicy
    {
        private ProfileData.UserProfile _webFiltering;
        [JsonProperty("web filtering")]
        public ProfileData.UserProfile WebFiltering { get => _webFiltering; set => _webFiltering = value; }
    }
}
