using Newtonsoft.Json;

// ReSharper disable InconsistentNaming
// ReSharper disable ArrangeStaticMemberQualifier
namespace App.Config.License
{
    /// <summary>
    /// License and collection settings; the JSON keys contain spaces and must match the native side
    /// exactly.
    /// </summary>
    public class LicenseSettings
    {
        /// <summary>
        /// License key.
        /// </summary>
        [JsonProperty("license key")]
        public string LicenseKey { get; set; }

        /// <summary>
        /// Client identifier.
        /// </summary>
        [JsonProperty("client id")]
        public string ClientId { get; set; }

        /// <summary>
        /// Set of MIME types that should be collected.
        /// </summary>
        [JsonProperty("mime types")]
        public string[] MimeTypes { get; set; }

        /// <summary>
        /// Maximum payload size in bytes that will be collected per metadata.
        /// </summary>
        [JsonProperty("payload size max")]
        public uint PayloadSizeMax { get; set; }

        /// <summary>
        /// Block page.
        /// </summary>
        [JsonProperty("mp block page")]
        public string MpBlockPage { get; set; }
    }
};
