/*
 * Holds engine settings that Newtonsoft.Json reads or writes, with each property bound to a spaced
 * JSON key by its JsonProperty attribute. Every property is a plain get/set over a private field,
 * so nothing is checked, defaulted or converted here. Strings and the mime-type array stay null,
 * and the two uint values stay zero, unless the JSON supplies them.
 */
using Newtonsoft.Json;

namespace Configuration
{
    public class EngineConfig
    {
        private string m_engineDLLPath;
        private string m_updatesEngineDLLPath;
        private string m_updatesServer;
        private string m_signaturesPath;
        private string m_quarantinePath;
        private string m_licenseKey;
        private string m_clientId;
        private string[] m_mimeTypes;
        private uint m_payloadSizeMax;
        private string m_mpBlockPage;
        private string m_storageFilename;
        private uint m_updateInterval;

        [JsonProperty("engine path")]
        public string EngineDLLPath { get => m_engineDLLPath; set => m_engineDLLPath = value; }

        [JsonProperty("updates engine path")]
        public string UpdatesEnginePath { get => m_updatesEngineDLLPath; set => m_updatesEngineDLLPath = value; }

        [JsonProperty("updates server")]
        public string UpdatesServer { get => m_updatesServer; set => m_updatesServer = value; }

        [JsonProperty("signatures path")]
        public string SignaturesPath { get => m_signaturesPath; set => m_signaturesPath = value; }

        [JsonProperty("quarantine path")]
        public string QuarantinePath { get => m_quarantinePath; set => m_quarantinePath = value; }

        [JsonProperty("license key")]
        public string LicenseKey { get => m_licenseKey; set => m_licenseKey = value; }

        [JsonProperty("client id")]
        public string ClientId { get => m_clientId; set => m_clientId = value; }

        [JsonProperty("mime types")]
        public string[] MimeTypes { get => m_mimeTypes; set => m_mimeTypes = value; }

        /// <summary>
        /// Declared as uint, so zero is the value whenever the key is absent.
        /// </summary>
        [JsonProperty("payload size max")]
        public uint PayloadSizeMax { get => m_payloadSizeMax; set => m_payloadSizeMax = value; }

        [JsonProperty("mp block page")]
        public string MpBlockPage { get => m_mpBlockPage; set => m_mpBlockPage = value; }

        /// <summary>
        /// This key uses underscores, unlike the spaced keys around it, so the JSON must spell it
        /// exactly this way for the value to bind.
        /// </summary>
        [JsonProperty("storage_file_name")]
        public string StorageFileName { get => m_storageFilename; set => m_storageFilename = value; }

        /// <summary>
        /// The JSON key is plural while the field is singular; only the attribute's spelling has to
        /// match the input.
        /// </summary>
        [JsonProperty("updates interval")]
        public uint UpdatesInterval { get => m_updateInterval; set => m_updateInterval = value; }

        /// <summary>
        /// The empty parameterless constructor lets the serializer create the object before it
        /// assigns the properties.
        /// </summary>
        public EngineConfig()
        {
        }
    }
}
