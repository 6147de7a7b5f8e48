// Stands in for the self-protection driver client cphsmon-client.dll (Cphsmon.Api), which can't be had:
// only the members that 001_ZenroraSelfProtection and the agent's start-up call.
namespace Cphsmon.Api.Model
{
    /// <summary>
    /// A registry key in the kernel's form (\REGISTRY\MACHINE\...), optionally one value of it, and
    /// the Enums.REG_OPERATIONS that the driver blocks on it for processes that are not protected.
    /// </summary>
    public class RegistryRule
    {
        public string KeyPath { get; set; }

        /// <summary>Null for the key itself and all its values.</summary>
        public string ValueName { get; set; }

        public uint Operations { get; set; }
    }
}
