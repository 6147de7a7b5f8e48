namespace sdpv2.api.constants
{
	/// <summary>
	/// Strongly-typed projection of the <c>error_type</c> tokens emitted on the
	/// <c>EVENT_ID_SDPV2_STATE_CHANGED</c> error payload. Use this enum when a switch with
	/// exhaustive coverage is preferable to comparing raw strings; reach for the
	/// <see cref="ErrorTypes"/> constants when interacting with the wire format.
	/// </summary>
	/// <remarks>
	/// <para>
	/// <see cref="Unknown"/> is the forward-compatibility fallback: a newer native library may
	/// emit a token the bridge has not learned about yet. Treat it as a generic retry-friendly
	/// failure rather than a fatal or config-specific signal.
	/// </para>
	/// <para>
	/// Prefer <see cref="ErrorTypes.SeverityOf"/> and <see cref="ErrorTypes.IsFatal"/> for
	/// routing decisions; the enum is only useful when the consumer needs to display a
	/// type-specific message or remediation.
	/// </para>
	/// </remarks>
	public enum ErrorType
	{
		/// <summary>
		/// The error type is not recognized (missing, empty, or unknown token). Treat as a
		/// generic retry-friendly failure and do not assume a specific UX.
		/// </summary>
		Unknown = 0,

		/// <summary>
		/// Transient failure of unspecific origin; retry-friendly UI state
		/// (<see cref="ErrorTypes.TransientUnknown"/>).
		/// </summary>
		TransientUnknown = 1,

		/// <summary>
		/// Operator / configuration error on the parameters passed to <c>Connect</c>
		/// (<see cref="ErrorTypes.ConfigInvalid"/>).
		/// </summary>
		ConfigInvalid = 2,

		/// <summary>
		/// Internal fatal error caused by an invalid app version string in JSON
		/// (<see cref="ErrorTypes.FatalInvalidAppVersion"/>).
		/// </summary>
		FatalInvalidAppVersion = 3,

		/// <summary>
		/// Fatal error raised by the SDPv2-API library when the user's device has an agent /
		/// platform / app version that violates the library's version policy
		/// (<see cref="ErrorTypes.FatalVersionViolation"/>).
		/// </summary>
		FatalVersionViolation = 4,

		/// <summary>
		/// Configuration error raised when a China tenant connection is requested but the China
		/// Agent license is not installed on this host
		/// (<see cref="ErrorTypes.ConfigChinaLicenseMissing"/>).
		/// </summary>
		ConfigChinaLicenseMissing = 5,
	}
}
