using System.Collections.Generic;
using System.Linq;
using Cphsmon.Api.Model;
using Zenrora.SelfProtection.Common;

namespace Zenrora.SelfProtection.ProcessProtection
{
    /// <summary>
    /// Protects the processes of the agent's own executables.
    /// </summary>
    public class ProcessProtectionManager : IProcessProtectionManager
    {
        private readonly IProtectionInventory _inventory;

        public ProcessProtectionManager(IProtectionInventory inventory)
        {
            _inventory = inventory;
        }

        public IReadOnlyList<ProtectedProcess> GetProtectedProcesses()
            => _inventory.AgentProcessPaths.Select(path => new ProtectedProcess { Path = path }).ToList();
    }
}
