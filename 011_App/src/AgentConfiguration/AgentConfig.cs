using Newtonsoft.Json;
using System;

namespace AgentConfiguration
{
    /// <summary>
    /// JSON names are fixed by the attributes, so renaming properties does not change the
    /// serialized format.
    /// </summary>
    [Serializable]
    public class AgentConfig
    {
        [JsonProperty("workDirectoryPath")]
        public string WorkDirectoryPath { get; set; }

        [JsonProperty("asyncDpcSkip")]
        public bool AsyncDpcSkip { get; set; }

        [JsonProperty("tenantId")]
        public string TenantId { get; set; }

        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }

        [JsonProperty("latency-and-performance")]
        public PerformanceConfiguration.PerformanceConfig LatencyAndPerformance { get; set; }
    }
}
