using Newtonsoft.Json;

namespace Agent.PageConfiguration
{
    /// <summary>
    /// Keys must match the stored JSON exactly, including the spaces in "time zone", "warn page"
    /// and "block page".
    /// </summary>
    public class PageConfig {
        [JsonProperty("time zone")]
        public int TimeZone { get; set; }
        [JsonProperty("warn page")]
        public string WarnPage { get; set; }  // HTML page of blocked URL will be redirected to warn page (html page)
        [JsonProperty("block page")]
        public string BlockPage { get; set; }// HTML page of blocked URL will be redirected to this page on block (html)
        /// <summary>
        /// Same key as in ServiceConfig, so both can read one shared field.
        /// </summary>
        [JsonProperty("storage_file_name")]
        public string StorageFileName { get; set; }
    }
}
