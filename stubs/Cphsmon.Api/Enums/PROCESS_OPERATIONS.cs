// Stands in for the self-protection driver client cphsmon-client.dll (Cphsmon.Api), which can't be had:
// only the members that 001_ZenroraSelfProtection and the agent's start-up call.
namespace Cphsmon.Api.Enums
{
    /// <summary>
    /// Process operation codes of process events. The values are the stand-in's own.
    /// </summary>
    public static class PROCESS_OPERATIONS
    {
        public const uint ACCESS = 0x00000001;
        public const uint TERMINATE = 0x00000002;
    }
}
