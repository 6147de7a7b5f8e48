using Newtonsoft.Json;

namespace DorlaTor.Core.WebApiForSmb
{
    /// <summary>
    /// What a split tunnel applies to: subnets (given and shared), shared host names, the
    /// backend-updated object lists and the subnets excepted from them. In exclusion mode they
    /// stay out of the tunnel; otherwise only they go through it.
    /// </summary>
    public class SplitTunnelingAttributes
    {
        [JsonProperty("CIDR")]
        public string[] CIDR { get; set; }

        [JsonProperty("cidrSharedObjects")]
        public string[] cidrSharedObjects { get; set; }

        [JsonProperty("fqdnSharedObjects")]
        public string[] fqdnSharedObjects { get; set; }

        [JsonProperty("updatableObjectIds")]
        public string[] updatableObjectIds { get; set; }

        [JsonProperty("exceptions")]
        public SplitTunnelingException[] Exceptions { get; set; }

        [JsonProperty("exclusionMode")]
        public bool exclusionMode { get; set; }
    }
}
