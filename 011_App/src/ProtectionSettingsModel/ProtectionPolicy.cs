using MalwareProtectionModel;
namespace ProtectionSettingsModel
{
    /// <summary>
    /// Holds only malware protection, under the JSON key "malware protection".
    /// </summary>
    public class ProtectionPolicy
    {
        private MalwareProtectionSettings malwareProtection;
        [Newtonsoft.Json.JsonProperty("malware protection")]
        public MalwareProtectionSettings MalwareProtection
        {
            get => malwareProtection;
            set => malwareProtection = value;
        }
    }
}
