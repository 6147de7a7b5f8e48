using Newtonsoft.Json;
using LogSettings = Logging.LogSettings;
using GlobalSettings = DirectorySettings.DirectoryPaths;

namespace App.Config.Logging
{
    /// <summary>
    /// SwgAlwaysOn configuration file object
    /// </summary>
    public class LoggingConfig
    {
        /// <summary>
        /// Logging configuration
        /// </summary>
        [JsonProperty("Log")]
        public LogSettings Log { get; set; }

        /// <summary>
        /// Global configuration
        /// </summary>
        [JsonProperty("Global")]
        public GlobalSettings Global { get; set; }
    }
}
