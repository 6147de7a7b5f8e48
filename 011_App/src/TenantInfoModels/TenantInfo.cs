/*
 * JSON shape of tenant-info.json: a tenant token (a JWT) and a user email that may be absent.
 */
namespace TenantInfoModels
{
    public class TenantInfo
    {
        [Newtonsoft.Json.JsonPropertyAttribute("tenant-token")]
        public string TenantToken { get; set; }

        [Newtonsoft.Json.JsonPropertyAttribute("email")]
        public string Email { get; set; }

    }
}
