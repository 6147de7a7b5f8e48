/*
 * Maps an OAuth 2.0 token endpoint reply by its snake_case JSON names, with both token fields and
 * error fields.
 */
using Newtonsoft.Json;

namespace OAuthModels;

public class TokenResponse
{
    [JsonProperty("access_token")]
    public string AccessToken { get; set; }

    [JsonProperty("refresh_token")]
    public string RefreshToken { get; set; }

    [JsonProperty("id_token")]
    public string IdToken { get; set; }

    [JsonProperty("token_type")]
    public string TokenType { get; set; }

    /// <summary>
    /// Nullable, so a reply without expires_in leaves this null instead of zero.
    /// </summary>
    [JsonProperty("expires_in")]
    public int? ExpiresIn { get; set; }

    [JsonProperty("error")]
    public string Error { get; set; }

    [JsonProperty("error_description")]
    public string ErrorDescription { get; set; }
}
