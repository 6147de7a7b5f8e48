/*
 * Maps the DPC payload JSON. dpc_status and its enabled flag must be present and non-null, while
 * dpc_bundle must be present but may be null, and is kept untyped.
 */
using Newtonsoft.Json;
using DpcStatus;

namespace DpcModels
{
    public class DpcPayload
    {
        [JsonProperty("dpc_status", Required = Required.Always)]
        public DpcStatusInfo2 DpcStatus { get; set; }

        [JsonProperty("dpc_bundle", Required = Required.AllowNull)]
        public object Bundle { get; set; }
    }
}

namespace DpcStatus
{
    public class DpcStatusInfo2
    {
        [JsonProperty("enabled", Required = Required.Always)]
        public bool Enabled { get; set; }
    }
}
