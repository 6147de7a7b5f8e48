using System.Collections.Generic;
using System.IO;
using Cphsmon.Api.Enums;
using Cphsmon.Api.Model;
using DorlaTor.Core;
using Zenrora.SelfProtection.Common;

namespace Zenrora.SelfProtection.FileSystemProtection
{
    /// <summary>
    /// Builds the file-system rules from the install layout: the program files, the driver's work
    /// directory, the agent's network filter driver and scheduled tasks may not be changed; the data and log
    /// folders are written to by the agent's components and may only not be removed.
    /// </summary>
    public class FileSystemProtectionManager : IFileSystemProtectionManager
    {
        private const uint ModifyOperations =
            FileOperations.CREATE | FileOperations.WRITE | FileOperations.RENAME | FileOperations.NEW_HARDLINK | FileOperations.DELETE;

        private const uint RemoveOperations = FileOperations.RENAME | FileOperations.DELETE;

        private readonly IProtectionInventory _inventory;

        public FileSystemProtectionManager(IProtectionInventory inventory)
        {
            _inventory = inventory;
        }

        /// <summary>
        /// Reads the inventory on every call, so the rules follow the current install. Throws
        /// InvalidOperationException when the install directory cannot be resolved.
        /// </summary>
        public IReadOnlyList<FileSystemRule> BuildRules()
        {
            string tasksDir = Path.Combine(_inventory.ScheduledTasksDir, _inventory.ScheduledTasksProductFolder);
            return new List<FileSystemRule>
            {
                Rule(_inventory.InstallDir, RemoveOperations),
                Rule(Path.Combine(_inventory.InstallDir, "*"), ModifyOperations),
                Rule(_inventory.WorkDir, RemoveOperations),
                Rule(Path.Combine(_inventory.WorkDir, "*"), ModifyOperations),
                Rule(Path.Combine(_inventory.DriversDir, DorlaTorProcess.NetfilterDriverFileName), ModifyOperations),
                Rule(tasksDir, RemoveOperations),
                Rule(Path.Combine(tasksDir, "*"), ModifyOperations),
                Rule(_inventory.DataDir, RemoveOperations),
                Rule(_inventory.DataDirLogDir, RemoveOperations),
                Rule(_inventory.DataDirLogPattern, RemoveOperations),
                Rule(_inventory.DataDirPlapLogDir, RemoveOperations),
                Rule(_inventory.DataDirPlapLogPattern, RemoveOperations),
                Rule(_inventory.SvcAppDataDir, RemoveOperations),
                Rule(_inventory.SvcAppDataLogDir, RemoveOperations),
                Rule(_inventory.SvcAppDataLogPattern, RemoveOperations),
                Rule(_inventory.UsersWildcardAppDataDir, RemoveOperations),
                Rule(_inventory.UsersWildcardAppDataLogDir, RemoveOperations),
                Rule(_inventory.UsersWildcardAppDataLogPattern, RemoveOperations),
            };
        }

        private static FileSystemRule Rule(string path, uint operations) => new() { Path = path, Operations = operations };
    }
}
