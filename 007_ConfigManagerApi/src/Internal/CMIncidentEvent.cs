using ConfigManagerApi.Constants;
using ConfigManagerApi.Model;
using Newtonsoft.Json;

namespace ConfigManagerApi.Internal
{
    /// <summary>
    /// Represents an incident event within the Config Manager system.
    /// </summary>
    public class CMIncidentEvent
    {
        /// <summary>
        /// Incident is worked out again on each read from the parsed id, so an id outside 1 to 4
        /// gives InvalidEvent rather than an error.
        /// </summary>
        private readonly IncidentEventData _parsedResult;
        public CMIncident? Incident => GetIncidentById(_parsedResult.Incident);

        /// <summary>
        /// Initializes a new instance of the <see cref="CMIncidentEvent"/> class.
        /// </summary>
        /// <exception cref="JsonException">Thrown when event data is null or cannot be deserialized.</exception>
        public CMIncidentEvent(string eventData)
        {
            // Null is rejected before parsing so that every bad input surfaces as JsonException;
            // input that deserializes to null, such as the JSON literal null, hits the same
            // exception after parsing.
            if (eventData is null)
                throw new JsonException("Event data cannot be null.");
            _parsedResult = JsonConvert.DeserializeObject<IncidentEventData>(eventData) ?? throw new JsonException($"Failed to deserialize incident event data: {eventData}");
        }

        /// <summary>
        /// The integer ids match the native event payload; adding a CMIncident member needs a new
        /// case here, or it will map to InvalidEvent.
        /// </summary>
        private static CMIncident GetIncidentById(int incidentId)
        {
            return incidentId switch
            {
                1 => CMIncident.FallbackGlobalConfig,
                2 => CMIncident.FallbackSwgConfig,
                3 => CMIncident.FallbackUserProfile,
                4 => CMIncident.FallbackDpcPolicy,
                _ => CMIncident.InvalidEvent,
            };
        }
    }
}
