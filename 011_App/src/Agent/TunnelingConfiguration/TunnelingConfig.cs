using Newtonsoft.Json;

namespace Agent.TunnelingConfiguration
{
    /// <summary>
    /// Only the "splitTunneling" key is read; other keys in the input are ignored.
    /// </summary>
    public class TunnelingConfig {
        [JsonProperty("splitTunneling")]
        public l9XWKgha7ylxXoEsgkT.SplitTunnelingOptions SplitTunneling { get; set; }
    }
}
