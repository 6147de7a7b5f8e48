using Newtonsoft.Json;

namespace Firefly
{
    /// <summary>
    /// Envelope whose single "firefly" key holds the settings.
    /// </summary>
    public class FireflyPolicy
    {
        private FireflyConfiguration.FireflySettings _firefly;
        [JsonProperty("firefly")]
        public FireflyConfiguration.FireflySettings Firefly { get => _firefly; set => _firefly = value; }
    }
}
