// Stands in for the self-protection driver client cphsmon-client.dll (Cphsmon.Api), which can't be had:
// only the members that 001_ZenroraSelfProtection and the agent's start-up call.
namespace Cphsmon.Api.Model
{
    /// <summary>
    /// An access to a protected process: Target is the protected process, Caller the process
    /// that opened it.
    /// </summary>
    public class ProcessProtectionEvent : ProtectionEventBase
    {
        public ProtectionEventProcess Target { get; set; } = new ProtectionEventProcess();

        public ProtectionEventProcess Caller { get; set; } = new ProtectionEventProcess();
    }
}
