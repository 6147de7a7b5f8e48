using System;

namespace sdpv2.api.constants
{
    /// <summary>
    /// String constants for the <c>error_type</c> values carried inside an
    /// <c>EVENT_ID_SDPV2_STATE_CHANGED</c> payload while the channel transitions into the
    /// <c>Error</c> state. The prefix encodes a coarse severity classification so consumers
    /// can drive UX without parsing the human-readable <c>error_description</c>.
    /// Prefer <see cref="SeverityOf"/>, <see cref="IsFatal"/>, and <see cref="Parse"/> over
    /// scattered <c>StartsWith(FatalPrefix)</c> checks at each call site.
    /// </summary>
    /// <example>
    /// <code>
    /// ErrorSeverity severity = ErrorTypes.SeverityOf(stateData.error_type);
    /// if (severity == ErrorSeverity.Fatal) { /* stop retrying, surface blocking UI */ }
    /// var type = ErrorTypes.Parse(stateData.error_type);
    /// </code>
    /// </example>
    public static class ErrorTypes
    {
        /// <summary>
        /// Prefix carried by every error type that signals a fatal, immediately blocking
        /// condition the service cannot recover from without external action (for example a
        /// version-policy violation that requires the client to be upgraded). Consumers SHOULD
        /// surface a modal blocking UI, clear in-memory credentials, and leave the channel in
        /// the terminal <c>Error</c> state. Reconnect attempts are pointless until the
        /// underlying condition is resolved.
        /// </summary>
        public const string FatalPrefix = "fatal_";

        /// <summary>
        /// Prefix carried by every error type that signals an operator / configuration error
        /// that requires human intervention before the channel can succeed on a retry. Consumers
        /// SHOULD stop retrying and surface a persistent, non-modal message to the user.
        /// </summary>
        public const string ConfigPrefix = "config_";

        /// <summary>
        /// Prefix carried by every error type that signals a transient transport, timeout, TLS,
        /// or DNS issue that may succeed on a subsequent attempt. Consumers SHOULD keep the UI in
        /// a retry-friendly state, schedule a retry, and let the library's reconnect logic run.
        /// </summary>
        public const string TransientPrefix = "transient_";

        /// <summary>
        /// Transient error type used when the native library did not classify the failure. The
        /// service failed for an unspecific reason; consumers should treat it as a generic
        /// retry-friendly failure and not show a fatal or config-specific UI.
        /// </summary>
        public const string TransientUnknown = "transient_unknown";

        /// <summary>
        /// Configuration error type emitted when the parameters passed to <c>Connect</c> are
        /// malformed, required sections (for example <c>connectionData</c>) are missing, or the
        /// params JSON could not be parsed. Retrying with the same payload will fail
        /// identically; consumers MUST fix the payload before reconnecting.
        /// </summary>
        public const string ConfigInvalid = "config_invalid";

        /// <summary>
        /// Configuration error type emitted when the connection data targets an Agent
        /// classified as a China Agent but the China Agent license is not installed on this
        /// host. This is an environment-specific misconfiguration, not a transient condition.
        /// Consumers MUST NOT silently retry with exponential backoff; they SHOULD surface a
        /// persistent UI message identifying the address that requires the missing license so
        /// the user can switch to a non-China Agent or installs the required license.
        /// </summary>
        public const string ConfigChinaLicenseMissing = "config_china_license_missing";

        /// <summary>
        /// Fatal error type emitted when an internal library check (for example a JSON parse)
        /// reports an invalid app version string; this indicates a library or packaging bug
        /// rather than something the user or operator can resolve at runtime. Consumers SHOULD
        /// surface a modal blocking UI asking the user to upgrade, clear in-memory credentials,
        /// and refuse to retry until the user acknowledges the condition.
        /// </summary>
        public const string FatalInvalidAppVersion = "fatal_invalid_app_version";

        /// <summary>
        /// Fatal error type emitted when the user's device has an agent / platform / app
        /// version that violates the SDPv2-API library's policy (typically reported by the
        /// Version-policy failure condition raised by the library). The user must upgrade the
        /// client; consumers SHOULD surface a modal blocking UI pointing at an upgrade path.
        /// </summary>
        public const string FatalVersionViolation = "fatal_version_violation";

        /// <summary>
        /// Resolves the severity classification of a wire-level error type token. Accepts
        /// hierarchical tokens such as <c>config_invalid_payload</c>, <c>transient_tls_handshake_failed</c>,
        /// or <c>fatal_version_violation</c>. Returns <see cref="ErrorSeverity.Unknown"/> for a
        /// null, empty, or unrecognized token so callers can fall back to conservative behavior
        /// without throwing.
        /// </summary>
        /// <param name="token">
        /// The raw <c>error_type</c> string carried by the error payload, or <c>null</c> if the
        /// native library did not surface one.
        /// </param>
        /// <example>
        /// <code>
        /// var severity = ErrorTypes.SeverityOf("fatal_version_violation");
        /// if (severity == ErrorSeverity.Fatal) { /* block UI */ }
        /// </code>
        /// </example>
        public static ErrorSeverity SeverityOf(string token)
        {
            // A null or empty token returns Unknown before any StartsWith call, so a missing
            // error_type never throws.
            if (string.IsNullOrEmpty(token))
            {
                return ErrorSeverity.Unknown;
            }
            // The comparison is ordinal and case-sensitive, so "Fatal_x" resolves to Unknown
            // rather than Fatal. Fatal is checked first; the prefixes do not overlap, so the order
            // of the checks only matters if a new prefix is added that shares a start with an
            // existing one.
            if (token.StartsWith(FatalPrefix, StringComparison.Ordinal))
            {
                return ErrorSeverity.Fatal;
            }
            if (token.StartsWith(ConfigPrefix, StringComparison.Ordinal))
            {
                return ErrorSeverity.Config;
            }
            if (token.StartsWith(TransientPrefix, StringComparison.Ordinal))
            {
                return ErrorSeverity.Transient;
            }
            // A token with no known prefix, for example "warning_x", lands here and resolves to
            // Unknown.
            return ErrorSeverity.Unknown;
        }

        /// <summary>
        /// Convenience predicate equivalent to <c>SeverityOf(token) == ErrorSeverity.Fatal</c>.
        /// Use as the default consumer policy: fatal errors are surfaced, persisted, and
        /// propagated even when the underlying transport reports a transient condition.
        /// </summary>
        /// <param name="token">
        /// The raw <c>error_type</c> string carried by the error payload.
        /// </param>
        /// <example>
        /// <code>
        /// if (ErrorTypes.IsFatal(stateData.error_type)) { ShowBlockingUi(); }
        /// </code>
        /// </example>
        public static bool IsFatal(string token)
        {
            // IsFatal inherits every rule of SeverityOf: a null, empty or unprefixed token gives
            // false.
            return SeverityOf(token) == ErrorSeverity.Fatal;
        }

        /// <summary>
        /// Maps a wire-level <c>error_type</c> string onto the strongly-typed
        /// <see cref="ErrorType"/> enum. Match is exact (a case- and whitespace-sensitive
        /// comparison against the constants above). Returns <see cref="ErrorType.Unknown"/> for
        /// null, empty, or unrecognized tokens so the behavior remains forward-compatible when
        /// a new native library emits a token this build has not yet learned about.
        /// </summary>
        /// <param name="token">
        /// The raw <c>error_type</c> string carried by the error payload, or <c>null</c> if the
        /// native library did not surface one.
        /// </param>
        /// <example>
        /// <code>
        /// var type = ErrorTypes.Parse("config_china_license_missing");
        /// if (type == ErrorType.ConfigChinaLicenseMissing) { /* surface install hint */ }
        /// </code>
        /// </example>
        public static ErrorType Parse(string token)
        {
            // A switch on a string matches exact, case-sensitive values, and a null token falls
            // through to default. Hierarchical tokens such as "config_invalid_payload" therefore
            // give Unknown here, even though SeverityOf classifies them as Config.
            switch (token)
            {
                case TransientUnknown:
                    return ErrorType.TransientUnknown;
                case ConfigInvalid:
                    return ErrorType.ConfigInvalid;
                case ConfigChinaLicenseMissing:
                    return ErrorType.ConfigChinaLicenseMissing;
                case FatalInvalidAppVersion:
                    return ErrorType.FatalInvalidAppVersion;
                case FatalVersionViolation:
                    return ErrorType.FatalVersionViolation;
                default:
                    return ErrorType.Unknown;
            }
        }
    }
}
