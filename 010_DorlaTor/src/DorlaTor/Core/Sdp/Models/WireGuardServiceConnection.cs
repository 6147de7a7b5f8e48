using DorlaTor.Core.Ipc.Model;
using Newtonsoft.Json;

namespace DorlaTor.Core.Sdp.Models
{
    /// <summary>
    /// A WireGuard service connection: the gateway's peer settings and the agent's tunnel address.
    /// </summary>
    public class WireGuardServiceConnection : ServiceConnection
    {
        private const string AllTraffic = "0.0.0.0/0";

        [JsonProperty("clientAddress")]
        public string ClientAddress { get; set; }

        [JsonProperty("gatewayEndpoint")]
        public string GatewayEndpoint { get; set; }

        [JsonProperty("gatewayPublicKey")]
        public string GatewayPublicKey { get; set; }

        [JsonProperty("presharedKey")]
        public string PresharedKey { get; set; }

        /// <summary>
        /// Comma-separated CIDR list the gateway routes when only chosen traffic goes through the
        /// tunnel.
        /// </summary>
        [JsonProperty("allowedIps")]
        public string AllowedIps { get; set; }

        [JsonProperty("firstInitRoute")]
        public string FirstInitRouteForWG { get; set; }

        [JsonProperty("secondInitRoute")]
        public string SecondfInitRouteForWG { get; set; }

        /// <summary>
        /// The tunnel settings for this connection. Split tunnelling in inclusion mode routes only
        /// the gateway's allowed IPs; every other mode routes all traffic (exclusions are applied
        /// by the tunnel host). The gateway's DNS is set unless split tunnelling lets the local DNS
        /// answer.
        /// </summary>
        public WireGuardTunnelConfig ToTunnelConfig(string clientPrivateKey, bool splitTunnelingEnabled, bool exclusionMode, bool localDnsAllowed)
        {
            var inclusionOnly = splitTunnelingEnabled && !exclusionMode && !string.IsNullOrEmpty(AllowedIps);
            return new WireGuardTunnelConfig
            {
                PrivateKey = clientPrivateKey,
                PublicKey = GatewayPublicKey,
                PresharedKey = PresharedKey,
                Endpoint = GatewayEndpoint,
                Address = ClientAddress,
                AllowedIps = inclusionOnly ? AllowedIps : AllTraffic,
                Dns = splitTunnelingEnabled && localDnsAllowed ? null : GatewayDNS,
            };
        }
    }
}
