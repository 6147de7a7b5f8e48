using Newtonsoft.Json;

namespace DorlaTor.Core.WebApiForSmb
{
    /// <summary>
    /// One network the SDP offers: a private (workspace) network or a public gateway, with its
    /// split-tunnel definition.
    /// </summary>
    public class SmbVpnConfig
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("isPublic")]
        public bool IsPublic { get; set; }

        [JsonProperty("domainName")]
        public string DomainName { get; set; }

        [JsonProperty("customDnsEnabled")]
        public bool CustomDnsEnabled { get; set; }

        [JsonProperty("customDnsSuffixes")]
        public string[] CustomDnsSuffixes { get; set; }

        /// <summary>
        /// The network's own OpenVPN configuration, when it has one.
        /// </summary>
        [JsonProperty("openVpnConfig")]
        public string OpenVpnConfig { get; set; }

        [JsonProperty("attributes")]
        public SmbNetworkAttributes Attributes { get; set; }
    }
}
