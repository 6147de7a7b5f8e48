/*
 * Wraps the split tunneling configuration under the JSON key "split tunneling".
 */
using Newtonsoft.Json;

namespace TunnelingConfiguration
{
    public class TunnelingSettings
    {
        [JsonProperty("split tunneling")]
        public SmartTunnel.SmartTunnelConfig SplitTunneling { get; set; }
    }
}
