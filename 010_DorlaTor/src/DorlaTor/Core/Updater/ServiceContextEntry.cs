using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorlaTor.Core.Updater;

/// <summary>The service context (ServiceContextState.json), with the SDP session in plain text inside the protected export.</summary>
public class ServiceContextEntry
{
    [JsonProperty("deviceId")]
    public string DeviceId { get; set; }

    [JsonProperty("tenantId")]
    public string TenantId { get; set; }

    [JsonProperty("originalTenantId")]
    public string OriginalTenantId { get; set; }

    [JsonProperty("installationId")]
    public string InstallationId { get; set; }

    [JsonProperty("sessionUserSid")]
    public string SessionUserSid { get; set; }

    [JsonProperty("sdpSession")]
    public string SdpSession { get; set; }

    /// <summary>Fields a newer agent wrote that this one does not know; kept and reported, not applied.</summary>
    [JsonExtensionData]
    public IDictionary<string, JToken> UnknownFields { get; set; }
}
