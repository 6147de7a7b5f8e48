using Newtonsoft.Json;

namespace ConfigManagerApi.Model
{
    /// <summary>
    /// Represents initialization parameters for the configuration manager library.
    /// </summary>
    public record ConfigManagerInitializeParams
    {
        /// <summary>
        /// Gets the working directory where configuration data is stored.
        /// </summary>
        [JsonProperty("workDirectoryPath", Required = Required.Always)]
        public required string WorkDirectoryPath { get; init; }
        
        /// <summary>
        /// Gets the device identification string (device name).
        /// </summary>
        [JsonProperty("deviceId", Required = Required.Always)]
        public required string DeviceId { get; init; }
        
        /// <summary>
        /// Gets the SID of the device.
        /// </summary>
        [JsonProperty("sid", Required = Required.Always)]
        public required string Sid { get; init; }
    }
}
