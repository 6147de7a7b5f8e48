/*
 * Holds an optional debug log level, left null when the JSON key is absent.
 */
using Newtonsoft.Json;

namespace LoggingSettings
{
    public class LoggingConfig
    {
        [JsonProperty("debugLogsLevel")]
        public int? DebugLogsLevel { get; set; }
    }
}
