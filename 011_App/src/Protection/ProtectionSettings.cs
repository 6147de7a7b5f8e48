/*
 * Wraps a single ProtectionOptions object under the JSON key "malware protection". If the key is
 * missing, the property stays null.
 */
using Newtonsoft.Json;
using Protection;

namespace Protection
{
    public class ProtectionSettings
    {
        private ProtectionOptions malwareProtection;

        [JsonProperty("malware protection")]
        public ProtectionOptions MalwareProtection
        {
            get
            {
                return malwareProtection;
            }
            set
            {
                malwareProtection = value;
            }
        }
    }
}
