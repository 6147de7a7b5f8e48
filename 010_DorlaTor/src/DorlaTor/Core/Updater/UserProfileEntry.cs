using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorlaTor.Core.Updater;

/// <summary>A user's UserProfile.json, with the SDP session in plain text inside the protected export.</summary>
public class UserProfileEntry
{
    [JsonProperty("sdpSession")]
    public string SdpSession { get; set; }

    [JsonProperty("userId")]
    public string UserId { get; set; }

    [JsonProperty("tenantId")]
    public string TenantId { get; set; }

    [JsonProperty("quickLoginEnabled")]
    public bool QuickLoginEnabled { get; set; }

    /// <summary>Fields a newer agent wrote that this one does not know; kept and reported, not applied.</summary>
    [JsonExtensionData]
    public IDictionary<string, JToken> UnknownFields { get; set; }
}
