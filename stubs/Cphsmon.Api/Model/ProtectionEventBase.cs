// Stands in for the self-protection driver client cphsmon-client.dll (Cphsmon.Api), which can't be had:
// only the members that 001_ZenroraSelfProtection and the agent's start-up call.
namespace Cphsmon.Api.Model
{
    /// <summary>
    /// What every protection event carries: the process that made the access, the operation and
    /// access it requested, and what the driver did (action 1 = blocked).
    /// </summary>
    public abstract class ProtectionEventBase
    {
        public ProtectionEventProcess Source { get; set; } = new ProtectionEventProcess();

        public uint Operation { get; set; }

        public uint Action { get; set; }

        public uint RequestedAccess { get; set; }

        /// <summary>Kernel FILETIME of the access.</summary>
        public long Timestamp { get; set; }
    }

    public class ProtectionEventProcess
    {
        public uint ProcessId { get; set; }

        public uint ParentProcessId { get; set; }

        public ProtectionEventImage Image { get; set; } = new ProtectionEventImage();

        public string CommandLine { get; set; }

        public string UserSid { get; set; }

        public string UserName { get; set; }
    }

    public class ProtectionEventImage
    {
        public string Path { get; set; }

        public string Md5 { get; set; }

        public string Sha1 { get; set; }

        public string Sha256 { get; set; }
    }
}
