/*
 * Describes the outer JSON of a BI event, an event name and a message object, both required by
 * Newtonsoft.Json when deserializing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BiEventModels
{
    public class BiEnvelope
    {
        [JsonProperty("eventName", Required = Required.Always)]
        public string EventName { get; set; }

        [JsonProperty("message", Required = Required.Always)]
        public JObject Message { get; set; }
    }
}
