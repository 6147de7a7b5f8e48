using Com.EVBEZO.Yarkon.Agent.Events.Security.Events;

namespace Zenrora.SelfProtection.Events.Models;

/// <summary> An <see cref="AntiTamperingEvent"/> wrapped with its capture time. </summary>
public class EnrichedProtectionEvent
{
    /// <summary> Event payload. </summary>
    public AntiTamperingEvent Event { get; set; }
    /// <summary> Event time, converted from the kernel FILETIME. </summary>
    public DateTimeOffset CaptureTime { get; set; }
}
