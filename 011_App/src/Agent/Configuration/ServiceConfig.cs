/*
 * Carries the service's settings as loaded from JSON with Newtonsoft.Json, where each JsonProperty
 * attribute binds a property to the exact key text, spaces included. Nothing here is marked
 * required, so keys absent from the input leave strings and arrays null and numbers zero.
 */
using Newtonsoft.Json;

namespace Agent.Configuration
{
        public class ServiceConfig // Configuration
        {

            [JsonProperty("engine path")]
            public string EnginePath { get; set; }
            [JsonProperty("updates engine path")]
            public string UpdatesEnginePath { get; set; } //Local path for placing downloaded engine updates
            [JsonProperty("updates server")]
            public string UpdatesServer { get; set; } //Update server of engine updates
            [JsonProperty("signatures path")]
            public string SignaturesPath { get; set; }
            [JsonProperty("quarantine path")]
            public string QuarantinePath { get; set; } //Quarantine dir - storage directory for suspicious/malware files
            [JsonProperty("license key")]
            public string LicenseKey { get; set; } //License key
            [JsonProperty("client id")]
            public string ClientId { get; set; }
            [JsonProperty("mime types")]
            public string[] MimeTypes { get; set; }
            /// <summary>
            /// Unsigned, so the JSON value must be a non-negative whole number to deserialize.
            /// </summary>
            [JsonProperty("payload size max")]
            public uint PayloadSizeMax { get; set; }
            [JsonProperty("mp block page")]
            public string MpBlockPage { get; set; }
            /// <summary>
            /// This key uses an underscore rather than a space, unlike its neighbours, so the JSON
            /// must spell it exactly that way.
            /// </summary>
            [JsonProperty("storage_file_name")]
            public string StorageFileName { get; set; }
            [JsonProperty("updates interval")]
            public uint UpdatesInterval { get; set; } //Update interval
        }
}
