using Newtonsoft.Json;

namespace PerformanceConfiguration
{
    /// <summary>
    /// The latency-and-performance section of the agent config: the proactive monitor's
    /// measurement settings. An absent value keeps the monitor's current one; times are in
    /// milliseconds.
    /// </summary>
    public class PerformanceConfig
    {
        [JsonProperty("out-tunnel-ip-address")]
        public string OutTunnelIpAddress { get; set; }

        [JsonProperty("in-tunnel-ip-address")]
        public string InTunnelIpAddress { get; set; }

        [JsonProperty("sampling-interval")]
        public int? SamplingInterval { get; set; }

        [JsonProperty("time-to-start")]
        public int? TimeToStart { get; set; }

        [JsonProperty("icmp-request-count")]
        public int? IcmpRequestCount { get; set; }

        [JsonProperty("tracert-request-count")]
        public int? TracertRequestCount { get; set; }

        [JsonProperty("icmp-request-timeout")]
        public int? IcmpRequestTimeout { get; set; }

        [JsonProperty("tracert-request-timeout")]
        public int? TracertRequestTimeout { get; set; }

        [JsonProperty("tracert-max-hops")]
        public int? TracertMaxHops { get; set; }

        [JsonProperty("tracert-probe-interval")]
        public int? TracertProbeInterval { get; set; }

        [JsonProperty("tracert-threshold")]
        public int? TracertThreshold { get; set; }

        [JsonProperty("diagnostics-probe-count")]
        public int? DiagnosticsProbeCount { get; set; }

        [JsonProperty("diagnostics-probe-interval")]
        public int? DiagnosticsProbeInterval { get; set; }

        [JsonProperty("diagnostics-probe-timeout")]
        public int? DiagnosticsProbeTimeout { get; set; }
    }
}
