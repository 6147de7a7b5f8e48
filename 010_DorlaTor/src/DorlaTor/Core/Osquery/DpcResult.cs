using Newtonsoft.Json;

namespace DorlaTor.Core.Osquery
{
    /// <summary>
    /// The outcome of a posture profile: compliant or not, and for a failure the bundles and
    /// queries that failed.
    /// </summary>
    public class DpcResult
    {
        [JsonProperty("profileId")]
        public string ProfileId { get; set; }

        [JsonProperty("totalResult")]
        public bool TotalResult { get; set; }

        [JsonProperty("data", NullValueHandling = NullValueHandling.Ignore)]
        public DpcResultDataBundles Data { get; set; }
    }
}
