/*
 * Holds an endpoint policy read from camelCase JSON keys. Every property starts as null or false,
 * so a missing key keeps that value, and readers must check the arrays and the URL for null before
 * use.
 */
using Newtonsoft.Json;

namespace Agent.EndpointPolicy;

public class EndpointPolicy2
{
    [JsonProperty("updatableObjectIds")]
    public string[] UpdatableObjectIds { get; set; } = null;
    [JsonProperty("cidrSharedObjects")]
    public string[] CidrSharedObjects { get; set; } = null;
    [JsonProperty("fqdnSharedObjects")]
    public string[] FqdnSharedObjects { get; set; } = null;
    [JsonProperty("internalFQDNExclusions")]
    public string[] InternalFqdnExclusions { get; set; } = null;
    [JsonProperty("exclusionMode")]
    public bool ExclusionMode { get; set; } = false;
    [JsonProperty("updatableObjectsUrl")]
    public string UpdatableObjectsUrl { get; set; } = null;
    [JsonProperty("cidrExceptions")]
    public string[] CidrExceptions { get; set; } = null;
}
