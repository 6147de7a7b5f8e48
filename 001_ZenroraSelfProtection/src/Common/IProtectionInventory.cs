/*
 * Contract for the install paths, wildcard path patterns, active control set, agent process list
 * and auto-start flag that protection rules are built from. SelfProtectionConfigBuilder reads
 * WorkDir from it.
 */
using System.Collections.Generic;

namespace Zenrora.SelfProtection.Common
{
    public interface IProtectionInventory
    {
        string InstallDir { get; }

        string DataDir { get; }

        string WorkDir { get; }

        string DataDirLogDir { get; }

        string DataDirLogPattern { get; }

        string DataDirPlapLogDir { get; }

        string DataDirPlapLogPattern { get; }

        string DriversDir { get; }

        string SvcAppDataDir { get; }

        string SvcAppDataLogDir { get; }

        string SvcAppDataLogPattern { get; }

        string CollectedLogsDir { get; }

        string UsersWildcardAppDataDir { get; }

        string UsersWildcardAppDataPattern { get; }

        string UsersWildcardAppDataLogDir { get; }

        string UsersWildcardAppDataLogPattern { get; }

        string ScheduledTasksDir { get; }

        string ScheduledTasksProductFolder { get; }

        string ActiveControlSet { get; }

        IReadOnlyList<string> AgentProcessPaths { get; }

        bool AgentShouldAutoStart { get; }

        /// <summary>
        /// ProtectionInventory's version throws InvalidOperationException instead of creating a
        /// directory that is not a drive-letter path under the system profile's Local AppData.
        /// </summary>
        void EnsureWorkDirectory();
    }
}
