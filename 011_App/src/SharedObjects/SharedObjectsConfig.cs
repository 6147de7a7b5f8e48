/*
 * Binds two string arrays and a flag from JSON keys that match the property names in camel case.
 * Absent arrays stay null rather than empty, and ExclusionMode stays false when its key is
 * missing.
 */
using Newtonsoft.Json;

namespace SharedObjects
{
    public class SharedObjectsConfig
    {
        private string[] m_cidrSharedObjects;
        private string[] m_fqdnSharedObjects;
        private bool m_exclusionMode;

        [JsonProperty("cidrSharedObjects")]
        public string[] CidrSharedObjects { get => m_cidrSharedObjects; set => m_cidrSharedObjects = value; }

        [JsonProperty("fqdnSharedObjects")]
        public string[] FqdnSharedObjects { get => m_fqdnSharedObjects; set => m_fqdnSharedObjects = value; }

        [JsonProperty("exclusionMode")]
        public bool ExclusionMode { get => m_exclusionMode; set => m_exclusionMode = value; }

        public SharedObjectsConfig()
        {
        }
    }
}
