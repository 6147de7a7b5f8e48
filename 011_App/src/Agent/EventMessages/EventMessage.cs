/*
 * Models an event message with a type, a category and a body; Newtonsoft.Json fails
 * deserialization if any of the three keys is missing or null.
 */
using Newtonsoft.Json;

namespace Agent.EventMessages
{
    public class EventMessage {
        //{\"type\":\"qosPolicies\",\"category\":\"qosPolicies\",\"body\":{\"passive\":false,\"policyTracking\":false}}
        [JsonProperty("type", Required = Required.Always)]
        public string Type { get; set; }
        [JsonProperty("category", Required = Required.Always)]
        public string Category { get; set; }
        [JsonProperty("body", Required = Required.Always)]
        public MessageBody Body { get; set; }
    }
}
