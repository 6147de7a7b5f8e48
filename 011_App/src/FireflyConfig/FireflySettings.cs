/*
 * Holds a tenant id, free-form rules and a log configuration read from JSON. Because "rules" is
 * typed object, Newtonsoft keeps whatever JSON shape arrives, with objects and arrays becoming
 * JToken values.
 */
using Newtonsoft.Json;

namespace FireflyConfiguration
{
    public class FireflySettings
    {
        private string _tenantId;
        private object _rules;
        private LogConfiguration.LogConfig _ffConfiguration;
        [JsonProperty("tenant id")]
        public string TenantId { get => _tenantId; set => _tenantId = value; }
        [JsonProperty("rules")]
        public object Rules { get => _rules; set => _rules = value; }
        [JsonProperty("ff_configuration")]
        public LogConfiguration.LogConfig FfConfiguration { get => _ffConfiguration; set => _ffConfiguration = value; }
    }
}
