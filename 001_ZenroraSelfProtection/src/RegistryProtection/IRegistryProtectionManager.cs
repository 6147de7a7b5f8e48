using System.Collections.Generic;
using Cphsmon.Api.Model;

namespace Zenrora.SelfProtection.RegistryProtection
{
    public interface IRegistryProtectionManager
    {
        /// <summary>
        /// Returns the device's registry-protection ruleset.
        /// </summary>
        IReadOnlyList<RegistryRule> BuildRules();
    }
}
