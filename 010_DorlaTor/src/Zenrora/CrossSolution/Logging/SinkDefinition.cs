/*
 * Describes one log file sink from the settings JSON: its filename template, the platforms it
 * applies to, an optional severity filter that gives it a rule of its own, and an optional
 * rotation override.
 */
using Newtonsoft.Json;

namespace Zenrora.CrossSolution.Logging
{
    public class SinkDefinition
    {
        [JsonProperty("type")]
        public string Type { get; init; }

        [JsonProperty("filename")]
        public string Filename { get; init; }

        [JsonProperty("platforms")]
        public List<string> Platforms { get; init; }

        [JsonProperty("severity_filter")]
        public string SeverityFilter { get; init; }

        // Optional per-sink rotation override; when null, the global rotation block applies.
        [JsonProperty("rotation")]
        public RotationSettings Rotation { get; init; }
    }
}
