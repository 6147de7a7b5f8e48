/*
 * Maps JSON settings: a nullable debug log level under "debugLogsLevel", nested in a config object
 * under "firefly".
 */
using Newtonsoft.Json;

namespace DebugSettingsModel
{
    public class DebugSettings
    {
        [JsonProperty("debugLogsLevel")]
        public int? DebugLogsLevel { get; set; }
    }
}

namespace FireflyConfigModel
{
    public class FireflyConfig
    {
        [JsonProperty("firefly")]
        public DebugSettingsModel.DebugSettings Firefly;
    }
}
