// Stands in for the self-protection driver client cphsmon-client.dll (Cphsmon.Api), which can't be had:
// only the members that 001_ZenroraSelfProtection and the agent's start-up call.
using System.Collections.Generic;

namespace Cphsmon.Api.Model
{
    public class SelfProtectionConfig
    {
        public List<ProtectedProcess> ProtectedProcesses { get; set; } = new List<ProtectedProcess>();

        public string ActivityLogVerbosity { get; set; }

        public string WorkDirectory { get; set; }

        public List<FileSystemRule> FileSystemRules { get; set; } = new List<FileSystemRule>();

        public List<RegistryRule> RegistryRules { get; set; } = new List<RegistryRule>();
    }
}
