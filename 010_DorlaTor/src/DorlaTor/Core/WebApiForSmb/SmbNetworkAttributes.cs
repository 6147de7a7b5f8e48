using Newtonsoft.Json;

namespace DorlaTor.Core.WebApiForSmb
{
    public class SmbNetworkAttributes
    {
        [JsonProperty("splitTunnel")]
        public SplitTunneling SplitTunnel { get; set; }
    }
}
