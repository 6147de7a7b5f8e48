/*
 * Locates and copies application log files for diagnostics collection. GetAppLogsSubfolders reads
 * the 64-bit registry profile list and yields, for each profile under C:\Users\ whose per-user log
 * folder exists, the user name and that folder. When the profile list cannot be opened, it yields
 * the current user's profile instead. CreateFolderIfNotExists and CopyAppLogs prepare target
 * folders and copy files, logging failures instead of throwing. SetLogPath must be called first,
 * because CreateFolderIfNotExists writes its error summary into that output directory.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using System.Threading;
using DeviceState;
using DorlaTor.Core;
using DorlaTor.Core.Misc;

namespace DiagnosticsCollection
{
    public class DiagnosticsCollector : DiagnosticsBase.DiagnosticCollectorBase
    {
        /// <summary>
        /// Supplies the current user's profile directory, used by UserProfileDir and by the
        /// fallback in GetAppLogsSubfolders.
        /// </summary>
        private IDeviceContextState deviceContextState;
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private string outputDirectory;

        public string GetSummaryFileName() { return "copied_logs.txt"; }
        public string GetLogBackupFolderName() { return "app_logs"; }
        public string GetServiceLogsFolderName() { return "dump_files"; }
        public string GetRoutesFileName() { return "routing_table.txt"; }

        public string GetLogPath() { return outputDirectory; }
        public void SetLogPath(string directory) { outputDirectory = directory; }

        public string UserProfileDir { get { return this.deviceContextState.UserProfileDir; } }

        public DiagnosticsCollector(IDeviceContextState logConfigurationService)
        {
            deviceContextState = logConfigurationService;
        }

        public IEnumerable<(string username, string dir)> GetAppLogsSubfolders()
        {
            // Relative path, so Path.Combine appends it to each profile path, e.g. C:\Users\User1
            // becomes C:\Users\User1\AppData\Local\<product name>\.
            string logsSubFolderInUserProfile = @"AppData\Local\" + DorlaTorProcess.ProductName + @"\";

            // First, we open the registry key containing users info
            RegistryKey profileList = null;
            bool openFailed = false;
            try
            {
                // OpenSubKey returns null rather than throwing when the key is missing, which is
                // why the null check below is needed alongside the catch.
                profileList = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
            }
            catch (Exception e)
            {
                Log.Warn(e, @"Failed to open SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList registry, collecting app logs for current user only");
                openFailed = true;
            }

            if (openFailed || profileList is null)
            {
                string userProfileDir = this.deviceContextState.UserProfileDir;
                // Trimming trailing separators first makes C:\Users\User1\ give User1 rather than
                // an empty name.
                string username = Path.GetFileName(userProfileDir.TrimEnd(Path.DirectorySeparatorChar));
                yield return (username, userProfileDir);
                yield break;
            }

            // Leaving the using disposes the key even when the caller stops enumerating early,
            // because disposing the iterator runs its pending finally blocks.
            using (profileList)
            {
                // Process each subkey
                foreach (string subkeyName in profileList.GetSubKeyNames())
                {
                    // The as cast turns any non-string value into null, which IsInvalidProfilePath
                    // then rejects.
                    string profilePath = RegistryManager.GetValue($@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\{subkeyName}", "ProfileImagePath") as string;
                    if (IsInvalidProfilePath(profilePath))
                    {
                        continue;
                    }
                    string username = Path.GetFileName(profilePath.TrimEnd(Path.DirectorySeparatorChar));

                    string userAppLogsDir = Path.Combine(profilePath, logsSubFolderInUserProfile);
                    // Only existing log folders are yielded; other profiles produce no entry.
                    if (!Directory.Exists(userAppLogsDir))
                    {
                        continue;
                    }
                    yield return (username, userAppLogsDir);
                }
            }
        }

        private Boolean IsInvalidProfilePath(string userProfileDir)
        {
            // Rejects null, empty or whitespace paths and any path not starting with C:\Users\ in
            // any letter case, so profiles on other drives or folders are skipped.
            return string.IsNullOrWhiteSpace(userProfileDir) || !userProfileDir.StartsWith("C:\\Users\\", StringComparison.OrdinalIgnoreCase);
        }

        public Boolean CreateFolderIfNotExists(string dumpFileDir)
        {
            try
            {
                // CreateDirectory also creates missing parents and does nothing when the folder
                // already exists, so repeated calls return true.
                Directory.CreateDirectory(dumpFileDir);
                return true;
            }
            catch (DirectoryNotFoundException)
            {
                Log.Error($"Directory {dumpFileDir} not found");
                return false;
            }
            catch (Exception e)
            {
                Log.Error(e, $"failed to create directory: {e.Message}");
                // Overwrites the summary file with just the error message, in the directory set
                // through SetLogPath.
                File.WriteAllText(Path.Combine(GetLogPath(), GetSummaryFileName()), e.Message);
                return false;
            }
        }

        public void CopyAppLogs(IList<string> appLogFiles, String targetAppLogsDir, List<string> copiedAppLogFiles, CancellationTokenSource cts)
        {
            foreach (var logFile in appLogFiles)
            {
                // Cancellation is checked only between files, so a copy already under way finishes
                // and the remaining files are never added to copiedAppLogFiles.
                if (cts.IsCancellationRequested)
                {
                    break;
                }
                try
                {
                    // Each file keeps its own name in the target folder, so two sources with the
                    // same file name map to the same target path.
                    FileHelper.SharedFileCopy(logFile, Path.Combine(targetAppLogsDir, Path.GetFileName(logFile)));
                    // Records the source path only after a successful copy; a failed file is
                    // logged and the loop moves on.
                    copiedAppLogFiles.Add(logFile);
                }
                catch (Exception e)
                {
                    Log.Warn(e, $"Couldn't copy log file {logFile}: {e.Message}");
                }
            }
        }
    }
}
