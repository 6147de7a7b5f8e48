// Stands in for the self-protection driver client cphsmon-client.dll (Cphsmon.Api), which can't be had:
// only the members that 001_ZenroraSelfProtection and the agent's start-up call.
namespace Cphsmon.Api.Constants
{
    public enum DebugLogSeverity
    {
        Verbose = 0,
        Info = 1,
        Warning = 2,
        Error = 3,
    }
}
