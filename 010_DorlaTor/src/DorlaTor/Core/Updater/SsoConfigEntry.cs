using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorlaTor.Core.Updater;

/// <summary>The SSO client ids (sso-config.json).</summary>
public class SsoConfigEntry
{
    [JsonProperty("ssoClientId")]
    public string SsoClientId { get; set; }

    [JsonProperty("auth0ClientId")]
    public string Auth0ClientId { get; set; }

    /// <summary>Fields a newer agent wrote that this one does not know; kept and reported, not applied.</summary>
    [JsonExtensionData]
    public IDictionary<string, JToken> UnknownFields { get; set; }
}
