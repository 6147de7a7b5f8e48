/*
 * Maps one domain's settings to and from JSON under the camelCase names in the attributes,
 * including its aliases and SCIM block.
 */
using Newtonsoft.Json;

namespace DirectoryModels;
public class DomainConfig
{
    [JsonProperty("connectionName")]
    public string ConnectionName { get; set; }

    [JsonProperty("enabled")]
    public bool Enabled { get; set; }

    [JsonProperty("domain")]
    public string Domain { get; set; }

    [JsonProperty("domainAliases")]
    public string[] DomainAliases { get; set; }

    [JsonProperty("scim")]
    public ScimSettings Scim { get; set; }
}
