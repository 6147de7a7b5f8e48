using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DorlaTor.Core.Osquery
{
    /// <summary>
    /// One query of a posture check: where it runs ("osquery"), what it asks and the results
    /// expected of it.
    /// </summary>
    public class DpcQuery
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("query")]
        public string Query { get; set; }

        [JsonProperty("execEnvironment")]
        public string ExecEnvironment { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("compareMode")]
        [JsonConverter(typeof(StringEnumConverter))]
        public CompareMode CompareMode { get; set; }

        [JsonProperty("expected")]
        public DpcExpected Expected { get; set; }

        /// <summary>The position of the query's bundle, set while the checks run.</summary>
        [JsonIgnore]
        public int BundleIndex { get; set; }

        /// <summary>True once the check has run and every expected value was matched.</summary>
        [JsonIgnore]
        public bool Succeed => Failed != null && Failed.Count == 0;

        /// <summary>The expected values no output row matched.</summary>
        [JsonIgnore]
        public List<string> Failed { get; set; }
    }
}
