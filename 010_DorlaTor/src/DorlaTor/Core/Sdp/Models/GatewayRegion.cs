using Newtonsoft.Json;

namespace DorlaTor.Core.Sdp.Models
{
    /// <summary>
    /// Where the gateway of a service connection stands.
    /// </summary>
    public class GatewayRegion
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("countryCode")]
        public string CountryCode { get; set; }
    }
}
