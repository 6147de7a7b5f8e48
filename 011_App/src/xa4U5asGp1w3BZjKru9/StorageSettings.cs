using Newtonsoft.Json;

namespace xa4U5asGp1w3BZjKru9
{
    /// <summary>
    /// JSON model for the storage file name setting.
    /// </summary>
    public class StorageSettings
    {
        [JsonProperty("st_storage_file_name")]
        public string StorageFileName { get; set; }
    }
}
