using System.Collections.Generic;
using Cphsmon.Api.Enums;
using Cphsmon.Api.Model;
using DorlaTor.Core;
using Zenrora.SelfProtection.Common;

namespace Zenrora.SelfProtection.RegistryProtection
{
    /// <summary>
    /// Builds the registry rules: the service keys of the agent's services and drivers and the
    /// product key may not be changed or deleted; the agent's Startup-apps entry (its Run value
    /// and its StartupApproved marker) may not be changed or removed.
    /// </summary>
    public class RegistryProtectionManager : IRegistryProtectionManager
    {
        private const string MachineRoot = @"\REGISTRY\MACHINE\";

        private const uint KeyOperations =
            REG_OPERATIONS.DELETE_KEY | REG_OPERATIONS.DELETE_KEY_2 | REG_OPERATIONS.SET_VALUE | REG_OPERATIONS.DELETE_VALUE
            | REG_OPERATIONS.SET_INFORMATION_KEY | REG_OPERATIONS.SET_KEY_SECURITY | REG_OPERATIONS.HIVE_LOAD | REG_OPERATIONS.HIVE_UNLOAD;

        private const uint ValueOperations = REG_OPERATIONS.SET_VALUE | REG_OPERATIONS.DELETE_VALUE;

        private readonly IProtectionInventory _inventory;

        public RegistryProtectionManager(IProtectionInventory inventory)
        {
            _inventory = inventory;
        }

        /// <summary>
        /// The driver sees the real ControlSetNNN, not the CurrentControlSet link, so the service
        /// keys are built on the active control set. Throws InvalidOperationException when it
        /// cannot be resolved.
        /// </summary>
        public IReadOnlyList<RegistryRule> BuildRules()
        {
            string services = $@"{MachineRoot}SYSTEM\{_inventory.ActiveControlSet}\Services\";
            var rules = new List<RegistryRule>();
            // The same services whose deletion SelfProtectionService denies.
            foreach (string serviceName in SelfProtectionService._protectedServiceNames)
            {
                rules.Add(new RegistryRule { KeyPath = services + serviceName, Operations = KeyOperations });
            }

            rules.Add(new RegistryRule { KeyPath = MachineRoot + DorlaTorProcess.AppKeyName, Operations = KeyOperations });
            rules.Add(new RegistryRule { KeyPath = MachineRoot + StartupApprovalManager.RunKey, ValueName = StartupApprovalManager.AgentValueName, Operations = ValueOperations });
            rules.Add(new RegistryRule { KeyPath = MachineRoot + StartupApprovalManager.StartupApprovedRunKey, ValueName = StartupApprovalManager.AgentValueName, Operations = ValueOperations });
            return rules;
        }
    }
}
