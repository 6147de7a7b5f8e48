using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorlaTor.Core.Updater;

/// <summary>One Windows user (by SID): UserProfile.json and userConfig.json.</summary>
public class ProfileEntry
{
    [JsonProperty("sid")]
    public string Sid { get; set; }

    [JsonProperty("userProfile")]
    public UserProfileEntry UserProfile { get; set; }

    [JsonProperty("userConfig")]
    public UserConfigEntry UserConfig { get; set; }

    /// <summary>Fields a newer agent wrote that this one does not know; kept and reported, not applied.</summary>
    [JsonExtensionData]
    public IDictionary<string, JToken> UnknownFields { get; set; }
}
