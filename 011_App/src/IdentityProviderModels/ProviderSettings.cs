/*
 * Groups identity provider settings read from JSON: one database block, then an array of entries
 * for each provider.
 */
using Newtonsoft.Json;
using DirectoryModels;

namespace IdentityProviderModels;

public class ProviderSettings
{
    [JsonProperty("database")]
    public DatabaseSettings Database { get; set; }

    /// <summary>
    /// Entries left as object keep whatever shape Newtonsoft.Json builds, with no typed fields.
    /// </summary>
    [JsonProperty("adLdap")]
    public object[] AdLdap { get; set; }

    [JsonProperty("azureAD")]
    public DomainConfig[] AzureAd { get; set; }

    [JsonProperty("gsuite")]
    public object[] GSuite { get; set; }

    [JsonProperty("okta")]
    public OktaSettings[] Okta { get; set; }

    [JsonProperty("saml")]
    public object[] Saml { get; set; }
}
