/*
 * JSON envelope that BiEventParser deserializes before it checks the event name.
 */
#pragma warning disable MD002
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telemetry.Envelopes
{
    public class BiEnvelope
    {
        /// <summary>
        /// Required.Always makes deserialization throw when eventName or message is missing or
        /// null.
        /// </summary>
        [JsonProperty("eventName", Required = Required.Always)]
        public string EventName { get; set; }

        [JsonProperty("message", Required = Required.Always)]
        public JObject Message { get; set; }
    }
}
