/*
 * Binds the JSON key "splitTunneling" to a FeatureSettings value.
 */
using Newtonsoft.Json;

namespace SplitTunnelingConfig
{
    public class SplitTunnelingSettings
    {
        FeatureSettingsModel.FeatureSettings _splitTunnelingMode;
        [JsonProperty("splitTunneling")]
        public FeatureSettingsModel.FeatureSettings SplitTunnelingMode { get => _splitTunnelingMode; set => _splitTunnelingMode = value; }
    }
}
