using Newtonsoft.Json;

namespace DorlaTor.Core.SupportTools
{
    /// <summary>
    /// A request to collect diagnostic logs (from the SDP or the client); its id tells repeated
    /// requests apart.
    /// </summary>
    public class CollectLogsRequest
    {
        [JsonProperty("requestId")]
        public string RequestId { get; set; }
    }
}
