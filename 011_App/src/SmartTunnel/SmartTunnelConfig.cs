/*
 * Holds smart tunnel routing settings under keys that all start with "st_". These are the gateway
 * addresses and interface indexes for the VPN and physical paths, plus the rules as an untyped
 * object.
 */
using Newtonsoft.Json;

namespace SmartTunnel
{
    public class SmartTunnelConfig
    {
        private string vpnGatewayAddress;

        private string physicalGatewayAddress;

        private string vpnInterfaceIndex;

        private string physicalInterfaceIndex;

        private object rules;

        [JsonProperty("st_vpn_gateway_address")]
        public string VpnGatewayAddress
        {
            get
            {
                return vpnGatewayAddress;
            }
            set
            {
                vpnGatewayAddress = value;
            }
        }

        [JsonProperty("st_physical_gateway_address")]
        public string PhysicalGatewayAddress
        {
            get
            {
                return physicalGatewayAddress;
            }
            set
            {
                physicalGatewayAddress = value;
            }
        }

        /// <summary>
        /// Required.AllowNull makes Json.NET reject input that leaves out this key, while an
        /// explicit null is accepted. The addresses and rules, by contrast, may be left out.
        /// </summary>
        [JsonProperty("st_vpn_interface_index", Required = Required.AllowNull)]
        public string VpnInterfaceIndex
        {
            get
            {
                return vpnInterfaceIndex;
            }
            set
            {
                vpnInterfaceIndex = value;
            }
        }

        /// <summary>
        /// Same rule as the VPN index: the key must be present, but its value may be null.
        /// </summary>
        [JsonProperty("st_physical_interface_index", Required = Required.AllowNull)]
        public string PhysicalInterfaceIndex
        {
            get
            {
                return physicalInterfaceIndex;
            }
            set
            {
                physicalInterfaceIndex = value;
            }
        }

        /// <summary>
        /// Typed as object so the rules keep whatever JSON structure was supplied and round-trip
        /// without a fixed schema.
        /// </summary>
        [JsonProperty("st_rules")]
        public object Rules
        {
            get
            {
                return rules;
            }
            set
            {
                rules = value;
            }
        }
    }
}
