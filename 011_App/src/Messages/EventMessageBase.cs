/*
 * Base for the JSON event messages, holding the required event type name.
 */
namespace Messages;

public class EventMessageBase
{
    [Newtonsoft.Json.JsonPropertyAttribute("eventType", Required = Newtonsoft.Json.Required.Always)]
    public string EventType { get; set; }

    public EventMessageBase()
    {
    }
}
