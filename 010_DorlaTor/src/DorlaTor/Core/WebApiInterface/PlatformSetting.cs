using Newtonsoft.Json;

namespace DorlaTor.Core.WebApiInterface
{
    /// <summary>
    /// A setting the administrator sets on the platform, and whether the client must take its value.
    /// </summary>
    public class PlatformSetting<T>
    {
        [JsonProperty("value")]
        public T Value { get; set; }

        [JsonProperty("enforceClientValue")]
        public bool EnforceClientValue { get; set; }

        /// <summary>
        /// Marks the value as one the client must take.
        /// </summary>
        public void EnsureEnforced()
        {
            EnforceClientValue = true;
        }
    }
}
