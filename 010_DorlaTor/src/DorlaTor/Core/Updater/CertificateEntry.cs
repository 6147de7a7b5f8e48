using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorlaTor.Core.Updater;

/// <summary>A tenant's device certificate files (PrivateKey.txt, Client.pfx, Client.crt, Root.crt).</summary>
public class CertificateEntry
{
    [JsonProperty("tenantId")]
    public string TenantId { get; set; }

    [JsonProperty("scope")]
    public string Scope { get; set; }

    [JsonProperty("privateKeyPem")]
    public string PrivateKeyPem { get; set; }

    [JsonProperty("clientPfx")]
    public string ClientPfxBase64 { get; set; }

    [JsonProperty("clientCrt")]
    public string ClientCrtBase64 { get; set; }

    [JsonProperty("rootCrt")]
    public string RootCrtBase64 { get; set; }

    /// <summary>Fields a newer agent wrote that this one does not know; kept and reported, not applied.</summary>
    [JsonExtensionData]
    public IDictionary<string, JToken> UnknownFields { get; set; }
}
