/*
 * Supplies five fixed upper-case log level name strings as static read-only fields.
 */
namespace BuildConstants;

public static class LogLevelNames
{
	public static readonly string TraceLevel;

	public static readonly string DebugLevel;

	public static readonly string InfoLevel;

	public static readonly string WarnLevel;

	public static readonly string ErrorLevel;

	/// <summary>
	/// Runs once before first use, so no caller ever sees these fields null.
	/// </summary>
	static LogLevelNames()
	{
		TraceLevel = "TRACE";
		DebugLevel = "DEBUG";
		InfoLevel = "INFO";
		WarnLevel = "WARN";
		ErrorLevel = "ERROR";
	}
}
