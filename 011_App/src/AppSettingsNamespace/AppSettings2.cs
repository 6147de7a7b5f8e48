/*
 * Maps the JSON "firefly" object onto a settings instance using Newtonsoft.
 */
using Newtonsoft.Json;

namespace AppSettingsNamespace
{
    public class AppSettings2
    {
        [JsonProperty("firefly")]
        public FireflySettings Firefly { get; set; }
    }
}
