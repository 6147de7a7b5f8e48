/*
 * Holds the split-tunneling storage file name read from JSON settings.
 */
using Newtonsoft.Json;

namespace SplitTunnelingStorage
{
    public class StorageSettings
    {
        [JsonProperty("st_storage_file_name")]
        public string StorageFileName { get; set; }
    }
}
