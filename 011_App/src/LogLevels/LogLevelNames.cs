/*
 * Fixed upper-case names for the five log levels, from TRACE to ERROR.
 */
namespace LogLevels
{
    public static class LogLevelNames
    {
        public static readonly string Trace = "TRACE";
        public static readonly string Debug = "DEBUG";
        public static readonly string Info = "INFO";
        public static readonly string Warn = "WARN";
        public static readonly string Error = "ERROR";
    }
}
