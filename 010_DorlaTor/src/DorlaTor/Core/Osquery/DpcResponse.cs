using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorlaTor.Core.Osquery
{
    /// <summary>
    /// The backend's answer to the DPC bundle request: the bundle the DPC library runs.
    /// </summary>
    public class DpcResponse
    {
        [JsonProperty("data")]
        public JToken Data { get; set; }
    }
}
