using Newtonsoft.Json;

namespace DorlaTor.Core.Osquery
{
    /// <summary>
    /// A failed posture check and its failed queries.
    /// </summary>
    public class DpcResultBundle
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("queries")]
        public DpcResultQuery[] Queries { get; set; }
    }
}
