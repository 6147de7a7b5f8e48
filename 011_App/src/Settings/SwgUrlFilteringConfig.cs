/*
 * Maps the JSON keys for time zone, warn page, block page and storage file name onto plain get/set
 * properties. Nothing is validated, so a missing key leaves TimeZone at zero and the strings null.
 */
using Newtonsoft.Json;

namespace Settings
{
    public class SwgUrlFilteringConfig
    {
        private int m_timeZone;
        private string m_warnPage;
        private string m_blockPage;
        private string m_storageFilename;

        [JsonProperty("time zone")]
        public int TimeZone { get => m_timeZone; set => m_timeZone = value; }

        [JsonProperty("warn page")]
        public string WarnPage { get => m_warnPage; set => m_warnPage = value; }
        [JsonProperty("block page")]
        public string BlockPage { get => m_blockPage; set => m_blockPage = value; }

        /// <summary>
        /// Uses the same storage_file_name key spelling as EngineConfig.
        /// </summary>
        [JsonProperty("storage_file_name")]
        public string StorageFileName { get => m_storageFilename; set => m_storageFilename = value; }


        public SwgUrlFilteringConfig()
        {
        }
    }
}
