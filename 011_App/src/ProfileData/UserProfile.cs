/*
 * Describes a user for JSON binding: user and tenant ids, the strings under "belongs to", resolver
 * settings and free-form rules. Several keys contain spaces, so the JSON must match the
 * JsonProperty names, not the property names.
 */
using Newtonsoft.Json;
using CategoryResolution;

namespace ProfileData
{
    public class UserProfile
    {
        private string _userId;
        private string _tenantId;
        private string[] _belongsTo;
        private CatsResolverSettings _catsResolver;
        private object _rules;
        [JsonProperty("user id")]
        public string UserId { get => _userId; set => _userId = value; }
        [JsonProperty("tenant id")]
        public string TenantId { get => _tenantId; set => _tenantId = value; }
        [JsonProperty("belongs to")]
        public string[] BelongsTo { get => _belongsTo; set => _belongsTo = value; }
        [JsonProperty("cats resolver")]
        public CatsResolverSettings CatsResolver { get => _catsResolver; set => _catsResolver = value; }
        [JsonProperty("rules")]
        public object Rules { get => _rules; set => _rules = value; }
    }
}
