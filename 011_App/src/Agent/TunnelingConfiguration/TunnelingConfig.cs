/*
 * Wraps the split-tunneling feature settings read from the "splitTunneling" key.
 */
using Newtonsoft.Json;

namespace Agent.TunnelingConfiguration
{
    public class TunnelingConfig {
        [JsonProperty("splitTunneling")]
        public FeatureSettingsModel.FeatureSettings SplitTunneling { get; set; }
    }
}
