// Stands in for the self-protection driver client cphsmon-client.dll (Cphsmon.Api), which can't be had:
// only the members that 001_ZenroraSelfProtection and the agent's start-up call.
namespace Cphsmon.Api.Model
{
    /// <summary>An executable whose processes the driver protects.</summary>
    public class ProtectedProcess
    {
        public string Path { get; set; }
    }
}
