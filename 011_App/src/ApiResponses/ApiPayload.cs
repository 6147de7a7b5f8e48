using Newtonsoft.Json;

namespace ApiResponses
{
    /// <summary>
    /// The data of a tenants/check reply: the tenant the workspace address belongs to.
    /// </summary>
    public class ApiPayload
    {
        [JsonProperty("tenant")]
        public ApiTenant Tenant { get; set; }
    }

    /// <summary>
    /// The tenant of a tenants/check reply; ClientId is the sign-in client the device flow starts with.
    /// </summary>
    public class ApiTenant
    {
        [JsonProperty("clientId")]
        public string ClientId { get; set; }
    }
}
