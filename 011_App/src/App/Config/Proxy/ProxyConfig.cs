using Newtonsoft.Json;
using DorlaTor.Core.Commands.MultiProtocolCommands;
using DorlaTor.Core.Servers;

namespace App.Config.Proxy
{
    /// <summary>
    /// SwgAlwaysOn connection configuration
    /// </summary>
    public class ProxyConfig
    {
        /// <summary>
        /// Server address to establish connection to
        /// </summary>
        [JsonProperty("address")]
        public string Address { get; set; }

        /// <summary>
        /// Connection timeout.
        /// </summary>
        [JsonProperty("time out")]
        public int TimeOut { get; set; }

        /// <summary>
        /// CA certificate to validate server certificate
        /// </summary>
        [JsonProperty("ca cert")]
        public string CaCertificate { get; set; }

        /// <summary>
        /// Client certificate that should be used for authentication
        /// </summary>
        [JsonProperty("client cert")]
        public string ClientCertificate { get; set; }

        /// <summary>
        /// Private key corresponding to client certificate supplied
        /// </summary>
        [JsonProperty("client private key")]
        public string ClientPrivateKey { get; set; }
    }
}
