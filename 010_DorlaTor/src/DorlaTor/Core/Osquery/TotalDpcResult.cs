using System.Collections.Generic;
using Newtonsoft.Json;

namespace DorlaTor.Core.Osquery
{
    /// <summary>
    /// The verdict the DPC library reports (its DPC_RESULT event): compliant or not, why not, and
    /// the check results to upload.
    /// </summary>
    public class TotalDpcResult
    {
        [JsonProperty("compliant")]
        public bool compliant { get; set; }

        [JsonProperty("failureReason")]
        public List<string> failureReason { get; set; }

        [JsonProperty("data")]
        public DpcDataResult Data { get; set; }
    }
}
