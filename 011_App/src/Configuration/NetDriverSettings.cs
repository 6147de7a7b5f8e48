/*
 * Holds network driver settings read from JSON through Newtonsoft.Json, where each JsonProperty
 * name, spaces included, must match its key exactly.
 */
using Newtonsoft.Json;

namespace Configuration
{
    public class NetDriverSettings
    {
        [JsonProperty(propertyName: "net driver")]
        public string NetDriver { get; set; }

        [JsonProperty(propertyName: "net certificate subject")]
        public string NetCertificateSubject { get; set; }

        [JsonProperty(propertyName: "net folder")]
        public string NetFolder { get; set; }
        
        [JsonProperty(propertyName: "workers")]
        public int Workers { get; set; }
    }
}
