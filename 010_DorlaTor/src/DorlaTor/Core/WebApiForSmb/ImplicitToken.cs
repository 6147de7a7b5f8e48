using Newtonsoft.Json;

namespace DorlaTor.Core.WebApiForSmb
{
    /// <summary>
    /// An identity token that the backend issues for a tenant's API key, used in place of an
    /// interactive sign-in.
    /// </summary>
    public class ImplicitToken
    {
        [JsonProperty("token")]
        public string Token { get; set; }
    }
}
