/*
 * Newtonsoft.Json model of a session event, where eventType, sessionId and eventTime must appear
 * in the JSON and data may be absent.
 */
namespace SessionEvents;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class SessionEvent
{
    [JsonProperty("eventType", Required = Required.Always)]
    public string EventType { get; set; } = default!;

    [JsonProperty("sessionId", Required = Required.Always)]
    public string SessionId { get; set; } = default!;

    [JsonProperty("eventTime", Required = Required.Always)]
    public ulong EventTime { get; set; } = default!;

    /// <summary>
    /// A null Data is left out when serializing.
    /// </summary>
    [JsonProperty("data", NullValueHandling = NullValueHandling.Ignore)]
    public JObject Data { get; set; } = default!;
}
