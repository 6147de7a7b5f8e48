// Stands in for the self-protection driver client cphsmon-client.dll (Cphsmon.Api), which can't be had:
// only the members that 001_ZenroraSelfProtection and the agent's start-up call.
namespace Cphsmon.Api.Model
{
    public class RegistryProtectionEvent : ProtectionEventBase
    {
        public string KeyPath { get; set; }

        public string ValueName { get; set; }

        public uint ValueType { get; set; }

        public ulong ValueDataSize { get; set; }

        public string NewKeyName { get; set; }

        public string HiveFilePath { get; set; }

        public uint SecurityInformation { get; set; }

        public uint KeySetInformationClass { get; set; }

        /// <summary>The kernel's REG_NOTIFY_CLASS of the callback that saw the access.</summary>
        public uint NotifyClass { get; set; }
    }
}
