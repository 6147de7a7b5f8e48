/*
 * Describes a proxy connection as a JSON-bound settings object: an address, a timeout, and three
 * certificate or key strings. Each is a plain property over a private field whose JSON key comes
 * from its attribute.
 */
namespace ConnectionSettingsModel
{
    public class ProxyConnectionSettings
    {
        private string address;
        [Newtonsoft.Json.JsonProperty("address")]
        public string Address
        {
            get => address;
            set => address = value;
        }
        /// <summary>
        /// Signed int, so a negative value in the JSON is accepted as it is; no range check happens
        /// here.
        /// </summary>
        private int timeOut;
        [Newtonsoft.Json.JsonProperty("time out")]
        public int TimeOut
        {
            get => timeOut;
            set => timeOut = value;
        }
        private string caCert;
        [Newtonsoft.Json.JsonProperty("ca cert")]
        public string CaCert
        {
            get => caCert;
            set => caCert = value;
        }
        private string clientCert;
        [Newtonsoft.Json.JsonProperty("client cert")]
        public string ClientCert
        {
            get => clientCert;
            set => clientCert = value;
        }
        private string clientPrivateKey;
        [Newtonsoft.Json.JsonProperty("client private key")]
        public string ClientPrivateKey
        {
            get => clientPrivateKey;
            set => clientPrivateKey = value;
        }
    }
}
