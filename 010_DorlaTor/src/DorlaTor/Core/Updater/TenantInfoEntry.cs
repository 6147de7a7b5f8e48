using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorlaTor.Core.Updater;

/// <summary>The tenant token and e-mail (tenant-info.json).</summary>
public class TenantInfoEntry
{
    [JsonProperty("tenantToken")]
    public string TenantToken { get; set; }

    [JsonProperty("email")]
    public string Email { get; set; }

    [JsonProperty("tenantId")]
    public string TenantId { get; set; }

    /// <summary>Fields a newer agent wrote that this one does not know; kept and reported, not applied.</summary>
    [JsonExtensionData]
    public IDictionary<string, JToken> UnknownFields { get; set; }
}
