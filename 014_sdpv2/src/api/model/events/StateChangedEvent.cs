using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using sdpv2.api.constants;

namespace sdpv2.api.model.events
{
    /// <summary>
    /// State-changed payload. Deserialization throws if "state" is missing or null, despite the
    /// nullable annotation.
    /// </summary>
    public class StateChangedEvent
    {
        [JsonProperty("state", Required = Required.Always)]
        public State? state { get; set; }
    }

    public class State
    {
        /// <summary>
        /// Holds the raw integer channel state. The ChannelState values are single bits, 1 through
        /// 0x20.
        /// </summary>
        [JsonProperty("current_state", Required = Required.Always)]
        public int current_state { get; set; }

        /// <summary>
        /// This field may be absent. For an Error state it holds the object that deserializes into
        /// ErrorStateData; it is kept as a JObject because its shape depends on current_state.
        /// </summary>
        [JsonProperty("data", Required = Required.Default)]
        public JObject? data { get; set; }
    }

    /// <summary>
    /// Error details carried in State.data. Both wire fields are required and non-null, so a
    /// payload missing either one throws rather than yielding Unknown.
    /// </summary>
    public class ErrorStateData
    {
        [JsonProperty("error_description", Required = Required.Always)]
        public string? error_description { get; set; }

        [JsonProperty("error_type", Required = Required.Always)]
        public string? error_type { get; set; }

        /// <summary>
        /// Convenience accessor that parses <see cref="error_type"/> into the strongly-typed
        /// <see cref="ErrorType"/> enum. Excluded from JSON serialization - it is derived from
        /// <see cref="error_type"/> and is not part of the wire schema. Returns
        /// <see cref="ErrorType.Unknown"/> for a null, empty, or unrecognized token.
        /// </summary>
        /// <example>
        /// <code>
        /// var stateData = JsonConvert.DeserializeObject&lt;ErrorStateData&gt;(eventData);
        /// switch (stateData.ErrorTypeValue)
        /// {
        ///     case ErrorType.ConfigChinaLicenseMissing:
        ///         // Surface install hint; do not retry.
        ///         break;
        ///     case ErrorType.TransientUnknown:
        ///         // Keep retry-friendly UI state; let the library retry.
        ///         break;
        /// }
        /// </code>
        /// </example>
        [JsonIgnore]
        public ErrorType ErrorTypeValue => ErrorTypes.Parse(error_type);

        /// <summary>
        /// Severity classification derived from the <see cref="error_type"/> prefix. Excluded
        /// from JSON serialization. Consumers should use this for retry / UX policy instead of
        /// scattered <c>StartsWith</c> checks:
        /// retry-friendly types use <see cref="ErrorSeverity.Transient"/>, operator-action types
        /// use <see cref="ErrorSeverity.Config"/>, blocking types use
        /// <see cref="ErrorSeverity.Fatal"/>, and tokens the bridge has not yet learned about
        /// fall back to <see cref="ErrorSeverity.Unknown"/>.
        /// </summary>
        /// <example>
        /// <code>
        /// if (stateData.Severity == ErrorSeverity.Fatal)
        /// {
        ///     // Surface blocking UI, clear credentials, refuse retry.
        /// }
        /// </code>
        /// </example>
        [JsonIgnore]
        public ErrorSeverity Severity => ErrorTypes.SeverityOf(error_type);

        /// <summary>
        /// Convenience flag equivalent to <c>Severity == ErrorSeverity.Fatal</c>. Excluded from
        /// JSON serialization. Use as the default consumer policy for the
        /// <c>EVENT_ID_SDPV2_STATE_CHANGED</c> error payload: fatal errors are surfaced,
        /// persisted, and propagated regardless of transport hints.
        /// </summary>
        /// <example>
        /// <code>
        /// if (stateData.IsFatal) { ShowBlockingUi(); }
        /// </code>
        /// </example>
        [JsonIgnore]
        public bool IsFatal => ErrorTypes.IsFatal(error_type);
    }
}
