using Newtonsoft.Json;

namespace DorlaTor.Core.WebApiForSmb
{
    /// <summary>
    /// A network's split tunnel: whether it is on, and what it applies to.
    /// </summary>
    public class SplitTunneling
    {
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        [JsonProperty("attributes")]
        public SplitTunnelingAttributes TunnelingAttributes { get; set; }
    }
}
