using Newtonsoft.Json;

namespace Firefly
{
    /// <summary>
    /// Envelope whose single "firefly" key holds the settings.
    /// </summary>
    public class FireflyPolicy
    {
        private FireflyConfig.FireflySettings _firefly;
        [JsonProperty("firefly")]
        public FireflyConfig.FireflySettings Firefly { get => _firefly; set => _firefly = value; }
    }
}
