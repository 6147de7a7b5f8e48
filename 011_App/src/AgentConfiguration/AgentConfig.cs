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

        /// <summary>
        /// The logging section of the agent configuration the service receives; left out of the
        /// JSON when not set.
        /// </summary>
        [JsonProperty("logging", NullValueHandling = NullValueHandling.Ignore)]
        public AgentLoggingConfig Logging { get; set; }
    }

    [Serializable]
    public class AgentLoggingConfig
    {
        /// <summary>
        /// Log severity name, e.g. "INFO"; an unknown name leaves the default level.
        /// </summary>
        [JsonProperty("severity")]
        public string Severity { get; set; }
    }
}
