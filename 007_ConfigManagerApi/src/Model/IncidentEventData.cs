using Newtonsoft.Json;

namespace ConfigManagerApi.Model
{
    /// <summary>
    /// Represents an incident event data from the config manager.
    /// </summary>
    public class IncidentEventData
    {
        /// <summary>
        /// Maps the JSON key "incident" to an integer.
        /// </summary>
        [JsonProperty("incident")]
        public int Incident { get; set; }
    }
}
