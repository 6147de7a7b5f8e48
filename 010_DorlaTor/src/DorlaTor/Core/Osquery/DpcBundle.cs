using Newtonsoft.Json;

namespace DorlaTor.Core.Osquery
{
    /// <summary>
    /// One posture check (a rule type) and the queries that decide it. With compare mode "any_or"
    /// one succeeding query passes the bundle; otherwise every query must.
    /// </summary>
    public class DpcBundle
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("compareMode")]
        public string CompareMode { get; set; }

        [JsonProperty("queries")]
        public DpcQuery[] Queries { get; set; }

        /// <summary>The bundle's position in the profile, set while the checks run.</summary>
        [JsonIgnore]
        public int BundleIndex { get; set; }

        [JsonIgnore]
        public bool Succeed { get; set; }
    }
}
