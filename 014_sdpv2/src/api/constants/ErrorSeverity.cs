namespace sdpv2.api.constants
{
	/// <summary>
	/// Severity classification carried by every error type token emitted on the
	/// <c>EVENT_ID_SDPV2_STATE_CHANGED</c> error payload. The library encodes the severity as
	/// a string prefix on <c>error_type</c> (see <see cref="ErrorTypes"/>) so consumers can
	/// drive UX and retry policy without parsing the human-readable description.
	/// </summary>
	/// <example>
	/// <code>
	/// var severity = ErrorTypes.SeverityOf(stateData.error_type);
	/// if (severity == ErrorSeverity.Fatal) { /* block UI, clear credentials */ }
	/// </code>
	/// </example>
	public enum ErrorSeverity
	{
		/// <summary>
		/// The error type is not recognized (missing prefix, prefix not yet known to this build,
		/// or an empty / null error_type). Fall back to consumer defaults. Newer native libraries
		/// may introduce new error-type tokens.
		/// </summary>
		Unknown = 0,

		/// <summary>
		/// Retry-friendly transient failure such as a connection timeout, TLS handshake error,
		/// or transport-level reset. Consumers SHOULD keep the UI in a retry-friendly state and
		/// let the library's reconnect logic run.
		/// </summary>
		Transient = 1,

		/// <summary>
		/// Operator / configuration error requiring intervention, such as malformed
		/// <c>connectionData</c> or a missing required agent module. Retrying with the same
		/// payload will fail identically. Consumers SHOULD stop retrying and surface a
		/// persistent, non-modal message.
		/// </summary>
		Config = 2,

		/// <summary>
		/// Fatal error emitted when the SDPv2-API library raises the Version-policy failure
		/// condition for the user's device (typically a version-policy violation), or when a
		/// library-internal integrity check fails (such as an invalid app version string in
		/// JSON). The user must upgrade the client or accept the refusal; consumers SHOULD
		/// surface a modal blocking UI pointing at an upgrade path, clear in-memory credentials,
		/// and refuse to retry until the user explicitly acknowledges the condition.
		/// </summary>
		Fatal = 3,
	}
}
