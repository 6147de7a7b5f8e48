/*
 * Assembles one SelfProtectionConfig from the process, file-system and registry managers plus the
 * inventory's work directory. Each section can be switched off on its own. The builder keeps no
 * state between calls, so every Build queries the managers again.
 */
using System.Collections.Generic;
using System.Linq;
using Cphsmon.Api.Model;
using Zenrora.SelfProtection.Common;
using Zenrora.SelfProtection.FileSystemProtection;
using Zenrora.SelfProtection.ProcessProtection;
using Zenrora.SelfProtection.RegistryProtection;

namespace Zenrora.SelfProtection.Config
{
    public class SelfProtectionConfigBuilder
    {
        /// <summary>
        /// Log verbosity pushed to the SelfProtection kernel driver.
        /// </summary>
        public const string DefaultActivityLogVerbosity = "info";

        private readonly IProcessProtectionManager _process;
        private readonly IFileSystemProtectionManager _fileSystem;
        private readonly IRegistryProtectionManager _registry;
        private readonly IProtectionInventory _inventory;

        public SelfProtectionConfigBuilder(
            IProcessProtectionManager process,
            IFileSystemProtectionManager fileSystem,
            IRegistryProtectionManager registry,
            IProtectionInventory inventory)
        {
            _process = process;
            _fileSystem = fileSystem;
            _registry = registry;
            _inventory = inventory;
        }

        /// <summary>
        /// A disabled flag puts an empty list in that section, never null, and the matching manager
        /// is not called at all. Example: Build(true, false, false) leaves RegistryRules empty and
        /// never invokes the registry manager's BuildRules. ToList copies each manager result into
        /// a new list.
        /// </summary>
        public SelfProtectionConfig Build(bool registryProtectionDisabled, bool fileSystemProtectionDisabled, bool processProtectionDisabled) => new()
        {
            ProtectedProcesses = processProtectionDisabled ? new List<ProtectedProcess>() : _process.GetProtectedProcesses().ToList(),
            ActivityLogVerbosity = DefaultActivityLogVerbosity,
            WorkDirectory = _inventory.WorkDir,
            FileSystemRules = fileSystemProtectionDisabled ? new List<FileSystemRule>() : _fileSystem.BuildRules().ToList(),
            RegistryRules = registryProtectionDisabled ? new List<RegistryRule>() : _registry.BuildRules().ToList(),
        };
    }
}
