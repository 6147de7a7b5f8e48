using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorlaTor.Core.Updater;

/// <summary>Format-v1 export of the configuration a downgrade carries to the older agent; written protected by the updater's /backupconfig: and read back after the older agent is installed.</summary>
public class DowngradeExport
{
    [JsonProperty("formatVersion")]
    public int FormatVersion { get; set; }

    [JsonProperty("createdUtc")]
    public string CreatedUtc { get; set; }

    [JsonProperty("sourceAgentVersion")]
    public string SourceAgentVersion { get; set; }

    [JsonProperty("machine")]
    public MachineSection Machine { get; set; }

    [JsonProperty("profiles")]
    public List<ProfileEntry> Profiles { get; set; }

    [JsonProperty("certificates")]
    public List<CertificateEntry> Certificates { get; set; }

    /// <summary>Fields a newer agent wrote that this one does not know; kept and reported, not applied.</summary>
    [JsonExtensionData]
    public IDictionary<string, JToken> UnknownFields { get; set; }
}
