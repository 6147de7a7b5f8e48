using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorlaTor.Core.Updater;

/// <summary>Machine-wide part of a <see cref="DowngradeExport"/>.</summary>
public class MachineSection
{
    [JsonProperty("serviceContext")]
    public ServiceContextEntry ServiceContext { get; set; }

    [JsonProperty("tenantInfo")]
    public TenantInfoEntry TenantInfo { get; set; }

    [JsonProperty("ssoConfig")]
    public SsoConfigEntry SsoConfig { get; set; }

    /// <summary>environment.json as it is.</summary>
    [JsonProperty("environment")]
    public JObject Environment { get; set; }

    /// <summary>GlobalConfigMachineSnapshot.json as it is.</summary>
    [JsonProperty("globalConfigMachineSnapshot")]
    public JObject GlobalConfigMachineSnapshot { get; set; }

    /// <summary>Fields a newer agent wrote that this one does not know; kept and reported, not applied.</summary>
    [JsonExtensionData]
    public IDictionary<string, JToken> UnknownFields { get; set; }
}
