using ConfigManagerApi.Constants;

namespace ConfigManagerApi.Internal.Constants
{
    /// <summary>
    /// Event identifiers.
    /// </summary>
    public static class CMEventIds
    {
        /// <summary>
        /// Fixed identifier that the native service uses for incident events.
        /// </summary>
        public static readonly Guid CM_INCIDENT = new("434D6576-7400-43E4-A6AA-DE9AE8A2B770");
    }

    /// <summary>
    /// Represents the different types of container config events that can occur within the system.
    /// </summary>
    public static class CMEvents
    {
        /// <summary>
        /// Gets the incident event type corresponding to the specified GUID.
        /// </summary>
        public static CMEvent? GetEventType(Guid guid)
        {
            // An unknown GUID returns null, so callers can skip event types they do not know.
            foreach (KeyValuePair<CMEvent, Guid> kvp in _eventTypeToGuid)
            {
                if (kvp.Value == guid)
                    return kvp.Key;
            }
            return null;
        }

        /// <summary>
        /// A new CMEvent needs a GUID in CMEventIds and an entry here, or GetEventType never
        /// returns it.
        /// </summary>
        private static readonly Dictionary<CMEvent, Guid> _eventTypeToGuid = new()
        {
            { CMEvent.Incident, CMEventIds.CM_INCIDENT }
        };
    }
}
