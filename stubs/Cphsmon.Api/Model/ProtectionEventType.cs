// Stands in for the self-protection driver client cphsmon-client.dll (Cphsmon.Api), which can't be had:
// only the members that 001_ZenroraSelfProtection and the agent's start-up call.
namespace Cphsmon.Api.Model
{
    public enum ProtectionEventType
    {
        Process = 0,
        FileSystem = 1,
        Registry = 2,
    }
}
