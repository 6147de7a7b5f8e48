/*
 * Holds antivirus engine settings that Newtonsoft.Json reads from and writes to JSON. Each
 * property is a plain get/set over a private field, and its JsonProperty attribute sets the JSON
 * key, mostly lowercase words separated by spaces.
 */
using Newtonsoft.Json;

namespace AntivirusEngineModel
{
    public class AntivirusEngineSettings
    {
        private string enginePath;
        [JsonProperty("engine path")]
        public string EnginePath
        {
            get => enginePath;
            set => enginePath = value;
        }
        private string updatesEnginePath;
        [JsonProperty("updates engine path")]
        public string UpdatesEnginePath
        {
            get => updatesEnginePath;
            set => updatesEnginePath = value;
        }
        private string updatesServer;
        [JsonProperty("updates server")]
        public string UpdatesServer
        {
            get => updatesServer;
            set => updatesServer = value;
        }
        private string signaturesPath;
        [JsonProperty("signatures path")]
        public string SignaturesPath
        {
            get => signaturesPath;
            set => signaturesPath = value;
        }
        private string quarantinePath;
        [JsonProperty("quarantine path")]
        public string QuarantinePath
        {
            get => quarantinePath;
            set => quarantinePath = value;
        }
        private string licenseKey;
        [JsonProperty("license key")]
        public string LicenseKey
        {
            get => licenseKey;
            set => licenseKey = value;
        }
        private string clientId;
        [JsonProperty("client id")]
        public string ClientId
        {
            get => clientId;
            set => clientId = value;
        }
        /// <summary>
        /// A JSON array binds to this array. When the key is absent the field keeps its default of
        /// null, so callers must handle null as well as an empty array.
        /// </summary>
        private string[] mimeTypes;
        [JsonProperty("mime types")]
        public string[] MimeTypes
        {
            get => mimeTypes;
            set => mimeTypes = value;
        }
        /// <summary>
        /// Unsigned, so a negative number in the JSON fails to convert instead of giving a negative
        /// limit. When the key is absent it stays 0.
        /// </summary>
        private uint payloadSizeMax;
        [JsonProperty("payload size max")]
        public uint PayloadSizeMax
        {
            get => payloadSizeMax;
            set => payloadSizeMax = value;
        }
        private string mpBlockPage;
        [JsonProperty("mp block page")]
        public string MpBlockPage
        {
            get => mpBlockPage;
            set => mpBlockPage = value;
        }
        private string storageFileName;
        /// <summary>
        /// Unlike the other keys, this one uses underscores, so the JSON must spell it
        /// storage_file_name.
        /// </summary>
        [JsonProperty("storage_file_name")]
        public string StorageFileName
        {
            get => storageFileName;
            set => storageFileName = value;
        }
        /// <summary>
        /// Also unsigned and 0 when absent; nothing here fixes its unit.
        /// </summary>
        private uint updatesInterval;
        [JsonProperty("updates interval")]
        public uint UpdatesInterval
        {
            get => updatesInterval;
            set => updatesInterval = value;
        }
    }
}
