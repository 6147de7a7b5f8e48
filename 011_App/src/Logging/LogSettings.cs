/*
 * Serializes a log level and a directory path under the camelCase keys "level" and
 * "directoryPath", with no checks on either value. Input JSON must use these exact keys.
 */
using Newtonsoft.Json;

namespace Logging
{
    public class LogSettings
    {
        private string level;

        private string directoryPath;

        [JsonProperty("level")]
        public string Level
        {
            get
            {
                return level;
            }
            set
            {
                level = value;
            }
        }

        [JsonProperty("directoryPath")]
        public string DirectoryPath
        {
            get
            {
                return directoryPath;
            }
            set
            {
                directoryPath = value;
            }
        }
    }
}
