using Newtonsoft.Json;

namespace FireflyConfigModel
{
    /// <summary>
    /// A configuration update for the Firefly engine: like its other payloads, the content goes
    /// under the top-level "firefly" key.
    /// </summary>
    public class ConfigEnvelope<T>
    {
        public ConfigEnvelope(T firefly)
        {
            Firefly = firefly;
        }

        [JsonProperty("firefly")]
        public T Firefly { get; }
    }

    /// <summary>One setting of the update: {"level": value}; a null value leaves the engine's default.</summary>
    public class ConfigItem<T>
    {
        public ConfigItem(T level)
        {
            Level = level;
        }

        [JsonProperty("level")]
        public T Level { get; }
    }
}
