/*
 * Mirrors the JSON log-settings document that LogSettingsLoader deserializes and checks and
 * NLogSettingsApplier turns into NLog targets and rules; Sinks maps sink names to file
 * definitions, and Loggers maps each logger category to an ordered list of sink names.
 */
using Newtonsoft.Json;

namespace Zenrora.CrossSolution.Logging
{
    public class LogSettings
    {
        [JsonProperty("schema_version")]
        public int SchemaVersion { get; init; }

        [JsonProperty("severity")]
        public List<string> Severity { get; init; }

        [JsonProperty("default_severity")]
        public string DefaultSeverity { get; init; }

        [JsonProperty("format")]
        public string Format { get; init; }

        [JsonProperty("timestamp_format")]
        public string TimestampFormat { get; init; }

        [JsonProperty("rotation")]
        public RotationSettings Rotation { get; init; }

        [JsonProperty("sinks")]
        public Dictionary<string, SinkDefinition> Sinks { get; init; }

        [JsonProperty("loggers")]
        public Dictionary<string, List<string>> Loggers { get; init; }
    }
}
