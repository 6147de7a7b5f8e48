using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Model;

namespace Zenrora.SelfProtection.Common
{
    /// <summary>
    /// Reads the device's on-disk layout / control set at the time of each access, so the
    /// values track the current install rather than a snapshot from agent startup.
    /// </summary>
    public class ProtectionInventory : IProtectionInventory
    {
        /// <summary>
        /// Cached on first access, unlike the other members, which are re-read every time.
        /// </summary>
        private IReadOnlyList<string>? _agentProcessPaths;

        /// <summary>
        /// Directory containing the install, as reported by
        /// <c>DorlaTorProcess.GetInstallationDirectory()</c>, falling back to
        /// <c>DorlaTorProcess.ExeDir</c>. If both are unavailable, throws
        /// <see cref="InvalidOperationException"/> instead of building rules with an
        /// empty root.
        /// </summary>
        public virtual string InstallDir
        {
            get
            {
                // Tried in order: the installation directory first, then the running executable's
                // directory.
                var dir = DorlaTorProcess.GetInstallationDirectory() ?? DorlaTorProcess.ExeDir;
                if (dir is null)
                {
                    throw new InvalidOperationException("Cannot resolve install directory: both DorlaTorProcess.GetInstallationDirectory() and ExeDir returned null. Refusing to build filesystem-protection rules with an empty root (would produce wildcard \"*\" patterns).");
                }
                return dir;
            }
        }

        /// <summary>
        /// For example, with ProgramData at C:\ProgramData this gives
        /// C:\ProgramData\&lt;ProductName&gt;.
        /// </summary>
        public virtual string DataDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            DorlaTorProcess.ProductName);

        /// <summary>
        /// GetFullPath normalizes segments such as ".." so the prefix check in EnsureWorkDirectory
        /// compares the real location.
        /// </summary>
        public virtual string WorkDir => Path.GetFullPath(DorlaTorProcess.GetSelfProtectionWorkDirectory());

        public virtual string DataDirLogDir => Path.Combine(DataDir, "log");

        public virtual string DataDirLogPattern => Path.Combine(DataDirLogDir, "*");

        // Sub-directory of the main log folder.
        public virtual string DataDirPlapLogDir => Path.Combine(DataDirLogDir, DorlaTorProcess.PlapLogFolderName);

        public virtual string DataDirPlapLogPattern => Path.Combine(DataDirPlapLogDir, "*");

        public virtual string DriversDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            "System32", "drivers");

        public virtual string SvcAppDataDir => DorlaTorProcess.GetSvcAppDataDirectory();

        public virtual string SvcAppDataLogDir => DorlaTorProcess.GetSvcLogAppDataDirectory();

        public virtual string SvcAppDataLogPattern => Path.Combine(SvcAppDataLogDir, "*");

        public virtual string CollectedLogsDir => DorlaTorProcess.GetCollectedLogsDirectory();

        // Wildcard pattern (not a concrete per-user path) matching the product's local
        // app data folder in every user profile.
        public virtual string UsersWildcardAppDataDir => $@"*\Users\*\AppData\Local\{DorlaTorProcess.ProductName}";

        public virtual string UsersWildcardAppDataPattern => $@"{UsersWildcardAppDataDir}\*";

        // Per-user log folder, separate from the device-wide SvcAppDataLogDir above.
        public virtual string UsersWildcardAppDataLogDir => $@"{UsersWildcardAppDataDir}\Log";

        public virtual string UsersWildcardAppDataLogPattern => $@"{UsersWildcardAppDataLogDir}\*";

        public virtual string ScheduledTasksDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            "System32", "Tasks");

        public virtual string ScheduledTasksProductFolder => "Perimeter 81";

        /// <summary>
        /// Resolved at enforcement time from the active control set, so this stays correct
        /// regardless of which ControlSetNNN the device boots with.
        /// </summary>
        public virtual string ActiveControlSet
        {
            get
            {
                using var selectKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\Select");
                // The pattern check rejects a missing key, a missing value, a non-integer value
                // and zero or below alike.
                if (selectKey?.GetValue("Current") is int current && current > 0)
                {
                    // D3 zero-pads to three digits, so Current = 1 gives "ControlSet001".
                    return $"ControlSet{current:D3}";
                }
                throw new InvalidOperationException("Cannot resolve the active control set: HKLM\\SYSTEM\\Select\\Current is missing or invalid. Refusing to build registry-protection rules against a guessed control set (would leave the real service keys unprotected).");
            }
        }

        /// <summary>
        /// Not thread-safe: two first callers may each build the array, but both get the same
        /// contents.
        /// </summary>
        public virtual IReadOnlyList<string> AgentProcessPaths => _agentProcessPaths ??= new[]
        {
            DorlaTorProcess.ServiceExePath,
            DorlaTorProcess.UpdaterExePath,
            DorlaTorProcess.OpenVpnExePath,
            DorlaTorProcess.HelperServiceExePath,
            DorlaTorProcess.VpnHostExePath,
            DorlaTorProcess.UiExePath,
            DorlaTorProcess.DumpCreatorExePath,
            DorlaTorProcess.ProductInstallerExePath,
            DorlaTorProcess.GetExtractedUpdaterExePath(),
        };

        // An unknown state defaults to auto-start.
        public virtual bool AgentShouldAutoStart => Autorun.Instance?.IsEnabledOrUnknown(AppStartReasons.ResumeVpn) ?? true;

        /// <summary>
        /// The SelfProtection root is agent-provided (DorlaTorProcess.GetSelfProtectionWorkDirectory);
        /// validate it before creating directories: a drive-letter absolute path with no
        /// environment tokens, that resolves under the machine profile's Local AppData.
        /// </summary>
        public const string WorkDirectoryPattern = @"^[A-Za-z]:\\[^%]*$";

        public virtual void EnsureWorkDirectory()
        {
            var workDir = WorkDir;
            var systemProfileLocalAppData = Path.GetFullPath(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                @"System32\config\systemprofile\AppData\Local"));

            // The regex requires a drive letter, a colon and a backslash, and rejects any '%', so
            // unexpanded tokens such as %TEMP% fail.
            if (!Regex.IsMatch(workDir, WorkDirectoryPattern))
            {
                throw new InvalidOperationException(
                    $"Refusing to create the self-protection work directory: {workDir} is not a drive-letter absolute DOS path free of environment tokens");
            }

            // The trailing separator makes the profile folder itself fail the check and stops a
            // sibling like "LocalX" from matching by prefix.
            var prefix = systemProfileLocalAppData + Path.DirectorySeparatorChar;
            if (!workDir.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Refusing to create the self-protection work directory: {workDir} resolves outside {systemProfileLocalAppData}");
            }

            // Created only after both checks pass; CreateDirectory does nothing if the folder
            // already exists.
            Directory.CreateDirectory(workDir);
        }
    }
}
