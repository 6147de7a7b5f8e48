using Newtonsoft.Json;

namespace SplitTunnelingConfig
{
    /// <summary>
    /// Holds the split-tunneling mode read from the "splitTunneling" key.
    /// </summary>
    public class SplitTunnelingSettings
    {
        SplitTunnelingModels.SplitTunnelingOptions _splitTunnelingMode;
        [JsonProperty("splitTunneling")]
        public SplitTunnelingModels.SplitTunnelingOptions SplitTunnelingMode { get => _splitTunnelingMode; set => _splitTunnelingMode = value; }
    }
}
