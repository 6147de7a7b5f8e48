/*
 * Holds a single setting, the storage file name, bound to the JSON key st_storage_file_name; if
 * that key is missing, the property stays null.
 */
namespace SplitTunnelingStorage
{
    public class OfflineDbUpdateParameters
    {
        private string storageFileName;

        [Newtonsoft.Json.JsonPropertyAttribute("st_storage_file_name")]
        public string StorageFileName
        {
            get
            {
                return this.storageFileName;
            }
            set
            {
                this.storageFileName = value;
            }
        }
    }
}
