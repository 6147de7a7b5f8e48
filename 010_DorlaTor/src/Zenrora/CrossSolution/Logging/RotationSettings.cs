/*
 * Optional rotation limits from the log-settings JSON; null fields fall back to the global block
 * or fail validation.
 */
using Newtonsoft.Json;

namespace Zenrora.CrossSolution.Logging
{
    public class RotationSettings
    {
        [JsonProperty("max_size_mb")]
        public int? MaxSizeMb { get; init; }

        [JsonProperty("max_files")]
        public int? MaxFiles { get; init; }

        [JsonProperty("max_age_days")]
        public int? MaxAgeDays { get; init; }
    }
}
