/*
 * Server connection settings read from JSON whose keys contain spaces, such as "time out" and "ca
 * cert", mapped through JsonProperty.
 */
using Newtonsoft.Json;

namespace ServerConfiguration
{
    public class ServerConfig
    {
        [JsonProperty("address")]
        public string Address { get; set; }

        [JsonProperty("time out")]
        public int TimeOut { get; set; }

        [JsonProperty("ca cert")]
        public string CaCert { get; set; }

        [JsonProperty("client cert")]
        public string ClientCert { get; set; }

        [JsonProperty("client private key")]
        public string ClientPrivateKey { get; set; }
    }
}
