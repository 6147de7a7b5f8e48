using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.Win32;
using NLog;
using System.Reflection;
using System.Linq;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Updater;
using SharpCompress.Archives;

namespace AppUpdate
{
    public class UpdateInstaller : UpdaterBase
    {
        private const string LEGACY_MIGRATIONS_KEY_PATH = "SOFTWARE\\Zenrora\\Migrations";

        private static Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Each entry is the relative path, the exclusive write stream on the installed file and
        /// the read stream on the extracted file. Entries are added in the same order as the files
        /// passed in.
        /// </summary>
        private List<(string, FileStream, FileStream)> lockedFiles = new List<(string, FileStream, FileStream)>();
        private IInstallContext context;
        private ControllerBase controller;

        [DllImport("kernel32.dll", EntryPoint = "MoveFileEx", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, uint dwFlags);

        // Runtime libraries removed from the installation directory before the update files are copied
        private string[] criticalRuntimeFiles = new[]
        {
            "libcrypto-1_1-x64.dll",
            "libssl-1_1-x64.dll",
            "bin\\libcrypto-1_1.dll",
            "bin\\libcrypto-3-x64.dll",
            "bin\\libssl-1_1.dll",
            "bin\\libssl-3-x64.dll"
        };

        /// <summary>
        /// This is evaluated on every access, so each use reads the current context.
        /// </summary>
        private bool IsDowngrade => context.YHxW7mahlY().HasCallTypeFlag("DOWNGRADE=1");

        public UpdateInstaller(IInstallContext context, ControllerBase controller)
        {
            this.context = context;
            this.controller = controller;
        }
        public Task<bool> UninstallFilesAsync()
        {
            var anyLeftovers = false;
            var anyDeferred = false;
            Log.Info("Uninstalling files...");

            // The installation folder is always removed; files that cannot be deleted
            // are scheduled for deletion on reboot
            try
            {
                var coreDir = GetInstallationDirectory();
                if (!string.IsNullOrEmpty(coreDir) && Directory.Exists(coreDir))
                {
                    Log.Info("Cleaning up installation folder '" + coreDir + "'");
                    // The installation folder always allows reboot scheduling, even during a
                    // downgrade, and its delayed deletions always count as leftovers.
                    anyLeftovers |= DeleteDirectory(coreDir, null, true);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Installation folder cleanup failed. Continuing uninstall");
            }

            try
            {
                var programDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), DorlaTorProcess.ProductName);
                // During a downgrade, undeletable data files are left in place instead of being
                // scheduled for reboot.
                anyDeferred |= DeleteDirectory(programDataDir, null, !IsDowngrade);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ProgramData folder cleanup failed. Continuing uninstall");
            }

            try
            {
                var svcLogsDir = DorlaTorProcess.GetSvcAppDataDirectory();
                anyDeferred |= DeleteDirectory(svcLogsDir, null, !IsDowngrade);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "System profile AppData folder cleanup failed. Continuing uninstall");
            }

            // Exceptions raised while enumerating the candidate folders are outside the per-folder
            // try block.
            foreach (var x in GetCandidateFolders())
            {
                try
                {
                    if (!Directory.Exists(x))
                    {
                        continue;
                    }

                    // During downgrades we don't want to delete the config file
                    var protectFile = IsDowngrade ? Path.Combine(x, "AppContextInfo.json") : null;
                    anyDeferred |= DeleteDirectory(x, protectFile, !IsDowngrade);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, $"Failed to clean up '{x}'. Continuing uninstall");
                }
            }

            if (anyLeftovers || anyDeferred)
            {
                Log.Warn("Some files were scheduled for delayed deletion on reboot");
            }

            // Delayed deletions in the data folders count as leftovers only outside of a downgrade
            if (!IsDowngrade)
            {
                anyLeftovers |= anyDeferred;
            }

            Log.Info("Uninstalling files completed");
            return Task.FromResult(anyLeftovers);
        }

        #region Virtual Methods

        public virtual string GetInstallationDirectory() => DorlaTorProcess.GetInstallationDirectory();
        public virtual string ExtractedUpdateDirectory => DorlaTorProcess.GetExtractedUpdateDirectory();
        public virtual int RetryDelayMs() => 3000;
        /// <summary>
        /// Returns the executable paths of processes that currently hold a handle to <paramref name="a"/>.
        /// Delegates to <see cref="ProcessExtensions.GetFileLockingProcesses"/>.
        /// </summary>
        public virtual IEnumerable<string> GetLockingProcessPaths(string a) => a.GetFileLockingProcesses().Select(lockingProcess => lockingProcess.MainModule?.FileName);

        /// <summary>
        /// Checks whether every file is either free or locked only by processes that run from the
        /// installation directory.
        /// When <paramref name="a"/> is null or empty, every file under the installation directory is checked.
        /// When <paramref name="a"/> is non-empty, only the listed files (relative to the installation directory) are checked.
        /// </summary>
        public virtual bool CanLockFiles(string[] a)
        {
            var installDir = context.YHxW7mahlY().InstallationDirectory;

            IEnumerable<string> filesToCheck;
            if (a == null || a.Length == 0)
            {
                if (string.IsNullOrEmpty(installDir) || !Directory.Exists(installDir))
                {
                    // A missing or unset installation directory has nothing to lock, so it reports
                    // success.
                    return true;
                }
                filesToCheck = Directory.EnumerateFiles(installDir, "*", SearchOption.AllDirectories);
            }
            else
            {
                filesToCheck = a.Select(file => Path.Combine(installDir, file));
            }

            try
            {
                foreach (var filePath in filesToCheck)
                {
                    if (File.Exists(filePath))
                    {
                        try
                        {
                            // An exclusive open succeeds only when no other handle is open on the
                            // file. An IOException is taken to mean the file is locked.
                            using (File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
                            {
                                // nothing to do, just open and close
                            }
                        }
                        catch (IOException)
                        {
                            var lockingProcesses = GetLockingProcessPaths(filePath).ToList();
                            // An empty list counts as a foreign lock. A null path (MainModule
                            // unavailable) also fails IsOwnInstallDirProcess.
                            if (lockingProcesses.Count > 0 && lockingProcesses.All(locker => IsOwnInstallDirProcess(locker, installDir)))
                            {
                                // All locker paths are inside our install dir, so only our own processes hold the file
                                Log.Info($"CanLockFiles: '{filePath}' locked only by our own process(es); uninstall can proceed");
                            }
                            else
                            {
                                // Any foreign lock is a hard false, as is an empty or unresolved
                                // lockers list: then it cannot be proven that only we hold the file
                                Log.Warn($"CanLockFiles: '{filePath}' held by foreign/unknown locker(s): " +
                                                $"[{string.Join(", ", lockingProcesses)}]; reboot needed");
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex, $"CanLockFiles: failed while probing '{installDir}'; treating as reboot-needed");
                return false;
            }

            return true;
        }

        #endregion
        private static bool IsOwnInstallDirProcess(string lockerPath, string installDir)
        {
            if (string.IsNullOrEmpty(lockerPath) || string.IsNullOrEmpty(installDir))
            {
                return false;
            }
            try
            {
                var installFull = Path.GetFullPath(installDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // A trailing separator is appended so a sibling folder cannot match. With install
                // dir "C:\App", the locker "C:\App2\x.exe" does not start with "C:\App\" and is
                // treated as foreign.
                var installPrefix = installFull + Path.DirectorySeparatorChar;
                return Path.GetFullPath(lockerPath).StartsWith(installPrefix, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Forcefully deletes a folder ('path') and all of it's files and subfolders.
        /// Returns whether any deletion was delayed till reboot
        /// </summary>
        /// <param name="path">Path to a folder that should be deleted</param>
        /// <param name="protectedFile">File not to delete</param>
        /// <param name="scheduleOnReboot">Flag indicating whether items that cannot be deleted are scheduled for deletion on reboot</param>
        /// <returns></returns>
        private bool DeleteDirectory(string path, string protectedFile = null, bool scheduleOnReboot = true)
        {
            if (!Directory.Exists(path))
            {
                return false;
            }

            var result = false;

            foreach (var x in Directory.GetFiles(path))
            {
                // Paths returned by the context are compared case-insensitively against full file
                // paths and are never deleted. The protected file is handled the same way.
                if (context.wHGWC0rWwn().Contains(x, StringComparer.OrdinalIgnoreCase) ||
                    (protectedFile != null && x.Equals(protectedFile, StringComparison.OrdinalIgnoreCase)))
                {
                    Log.Info($"Skipping '{x}'");
                }
                else if (scheduleOnReboot)
                {
                    result |= DeleteFileOrScheduleReboot(x);
                }
                else
                {
                    // With scheduling off, DeleteFile only logs a failure, so the file stays and
                    // does not count towards the returned flag.
                    DeleteFile(x);
                }
            }

            foreach (var x in Directory.EnumerateDirectories(path))
            {
                result |= DeleteDirectory(x, protectedFile, scheduleOnReboot);
            }

            // The folder is deleted only when nothing was left in it
            if (!Directory.GetFileSystemEntries(path).Any())
            {
                try
                {
                    Log.Info($"Deleting empty folder '{path}'");
                    Directory.Delete(path);
                }
                catch (Exception ex) when (scheduleOnReboot)
                {
                    Log.Warn(ex, $"Cannot delete folder '{path}', scheduling for delayed deletion");

                    // MoveFileEx with flag 0x4 (MOVEFILE_DELAY_UNTIL_REBOOT) and a null target
                    // asks Windows to delete the path at the next reboot. For a folder this only
                    // works once it is empty, which the check above guarantees at the time of the
                    // call.
                    if (MoveFileEx(path, null, 0x4)) // delay till reboot
                    {
                        Log.Info($"Folder '{path}' scheduled for delayed deletion on reboot");
                        result = true;
                    }
                    else
                    {
                        Log.Error($"Failed to schedule folder '{path}' for delayed deletion, error code: {Marshal.GetLastWin32Error()}");
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn(ex, $"Cannot delete folder '{path}'; leaving in place for the downgrade restore");
                }
            }

            return result;
        }

        public bool DeleteFileOrScheduleReboot(string file)
        {
            try
            {
                Log.Info($"Deleting '{file}'");
                File.Delete(file);
                return false;
            }
            catch (Exception ex)
            {
                Log.Warn(ex, $"Cannot delete '{file}', scheduling for delayed deletion");

                if (MoveFileEx(file, null, 0x4)) // delay till reboot
                {
                    Log.Info($"File '{file}' scheduled for delayed deletion on reboot");
                    return true;
                }

                Log.Error($"Failed to schedule '{file}' for delayed deletion, error code: {Marshal.GetLastWin32Error()}");
                return false;
            }
        }

        /// <summary>
        /// It locks all the files (overwriting destination and reading of origin) needed to be replaced on
        /// update for every file of the extracted update
        /// </summary>
        /// <param name="files"></param>
        /// <returns></returns>
        public async Task LockFilesAsync(string[] files)
        {
            Log.Info("Locking app files for update...");

            try
            {
                foreach (var file in files)
                {
                    var expectedDestFile = Path.Combine(context.YHxW7mahlY().InstallationDirectory, file);

                    var expectedDestFileDir = Path.GetDirectoryName(expectedDestFile);

                    if (!Directory.Exists(expectedDestFileDir))
                    {
                        try
                        {
                            Log.Warn($"Directory '{expectedDestFileDir}' does not exist, creating");
                            Directory.CreateDirectory(expectedDestFileDir);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, $"Cannot create dir '{expectedDestFileDir}'");
                            throw new ServiceStopException($"Cannot create dir '{expectedDestFileDir}'", UninstallCheckResult.Failed);
                        }
                    }

                    FileStream destFileStream;

                    // With retryCount running 0 to 3, the destination is opened at most four
                    // times. The fourth failure throws, and the locking processes are handled
                    // between attempts.
                    for (var retryCount = 0; ; ++retryCount)
                    {
                        try
                        {
                            Log.Trace($"Locking '{expectedDestFile}' for update");
                            // OpenOrCreate also creates files that are new in this update.
                            // FileShare.None keeps every other process out until the stream is
                            // disposed by UnlockFiles, ReleaseStreams or the copy.
                            destFileStream = File.Open(expectedDestFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
                            break;
                        }
                        catch (IOException)
                        {
                            // we know that the problematic reason can only be an IOException,
                            // so we can continue if it's the issue
                        }

                        if (retryCount >= 3)
                        {
                            throw new ServiceStopException($"Cannot lock '{expectedDestFile}' for update", UninstallCheckResult.Failed);
                        }

                        Log.Warn($"Cannot lock '{expectedDestFile}' for update, finding the locking processess...");

                        // kill the issuers
                        foreach (var lockingProcessPath in GetLockingProcessPaths(expectedDestFile))
                        {
                            try
                            {
                                // Only processes running from the installation directory are
                                // stopped. Others are left running, and the code waits
                                // RetryDelayMs before moving to the next locker.
                                if (!IsOwnInstallDirProcess(lockingProcessPath ?? throw new ArgumentNullException(nameof(lockingProcessPath)), context.YHxW7mahlY().InstallationDirectory))
                                {
                                    Log.Warn($"File '{expectedDestFile}' is locked by {lockingProcessPath}, skipping because it's not our process...");
                                    await Task.Delay(RetryDelayMs());
                                    continue;
                                }
                                await controller.fprS6pGE9S(lockingProcessPath);
                            }
                            catch (Exception ex)
                            {
                                Log.Warn(ex, $"Failed to kill process locking {expectedDestFile}");
                                // A failure to stop any single locker aborts the whole locking
                                // step. A null locker path also ends up here.
                                throw new ServiceStopException($"Cannot lock '{expectedDestFile}' for update", UninstallCheckResult.Failed);
                            }
                        }
                    }

                    try
                    {
                        var newFile = Path.Combine(ExtractedUpdateDirectory, file);

                        Log.Trace($"Locking '{newFile}' for reading");

                        // The extracted source stays readable by others but cannot be written
                        // while the update is in progress.
                        var newFileStream = File.Open(newFile, FileMode.Open, FileAccess.Read, FileShare.Read);

                        lockedFiles.Add((file, destFileStream, newFileStream));
                    }
                    catch
                    {
                        Log.Info($"Disposing '{file}' dest stream");
                        // The destination stream is not yet in lockedFiles, so it must be released
                        // here or its exclusive lock would remain.
                        destFileStream.Dispose();
                        throw;
                    }
                }

                Log.Info("Locking app files for update completed");
            }
            catch
            {
                Log.Info("Unlocking files due to locking failure");

                foreach (var items in lockedFiles)
                {
                    ReleaseStreams(items);
                }

                Log.Info("Deleting files due to locking failure");

                foreach (var file in files)
                {
                    // The extracted update copies are removed on failure, not the installed files.
                    // The destinations opened with OpenOrCreate are left as they are.
                    var expectDestFile = Path.Combine(ExtractedUpdateDirectory, file);

                    DeleteFile(expectDestFile);
                }

                // Streams are disposed but lockedFiles is not cleared, so disposed entries stay in
                // the list.
                throw;
            }
        }

        public Task UnlockFiles()
        {
            Log.Info($"Unlocking files in '{context.YHxW7mahlY().InstallationDirectory}'...");

            foreach (var items in lockedFiles)
            {
                ReleaseStreams(items);
            }

            Log.Info("Unlocking files completed");

            return Task.CompletedTask;
        }

        public async Task CopyUpdateFilesAsync()
        {
            // This runs once per machine, guarded by a registry marker. The marker is also written
            // for installer runs, which skip the archive itself, so a later upgrade never archives
            // logs after a fresh install.
            if (!HasLogsArchived("unified-logs-archive"))
            {
                try
                {
                    if (context.YHxW7mahlY().CallType != UpdaterCallType.Installer)
                    {
                        ArchiveLegacyLogs();
                    }

                    // The marker is only written when archiving did not throw. Per-entry move
                    // failures are already swallowed inside ArchiveLogFolder.
                    SetLogsArchived("unified-logs-archive");
                }
                catch (Exception ex)
                {
                    Log.Warn(ex, "Legacy log archival failed; continuing upgrade");
                }
            }

            Log.Info($"Removing outdated files in '{context.YHxW7mahlY().InstallationDirectory}'");

            // DeleteFile logs and swallows failures, so a runtime library that cannot be removed
            // does not stop the update.
            foreach (var x in criticalRuntimeFiles)
            {
                DeleteFile(Path.Combine(context.YHxW7mahlY().InstallationDirectory, x));
            }

            // Remove the CLI exe of legacy installations
            var legacyCliFileName = $"{DorlaTorProcess.ProductName}.Cli.exe";
            Log.Info($"Removing CLI file from legacy installation: '{legacyCliFileName}'");
            DeleteFile(Path.Combine(context.YHxW7mahlY().InstallationDirectory, legacyCliFileName));

            Log.Info($"Updating app files in '{context.YHxW7mahlY().InstallationDirectory}' from '{ExtractedUpdateDirectory}'...");

            var failed = false;

            foreach (var items in lockedFiles)
            {
                try
                {
                    // after a failure the remaining files are not copied, but still released and deleted (in finally block)
                    if (failed) continue;

                    Log.Info($"Updating '{items.Item3.Name}' -> '{items.Item2.Name}'");

                    // Truncate the destination so no bytes of the old file remain after the copy
                    items.Item2.SetLength(0L);

                    await items.Item3.CopyToAsync(items.Item2);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, $"Failure during '{items.Item1}' update");
                    // despite for the exception we need to continue with deletion of the file underneath (in finally block)
                    failed = true; // but let's mark the whole transaction as failed
                }
                finally
                {
                    // The name is read before disposal because the stream is released on the next
                    // line.
                    var fileName = items.Item3.Name;

                    ReleaseStreams(items);

                    // After the copy, or after a failed one, the extracted source file is removed.
                    DeleteFile(fileName);
                }
            }

            if (failed)
            {
                // This is thrown only after every entry has been released, so no file stays locked
                // when the update fails.
                throw new Exception("Files update failed, see update.log for details");
            }

            Log.Info($"Updating app files completed");
        }

        public void DeleteFile(string file)
        {
            try
            {
                Log.Info($"Deleting '{file}'");
                File.Delete(file);
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Cannot delete '{file}'");
            }
        }

        private void ReleaseStreams((string, FileStream, FileStream) items)
        {
            try
            {
                Log.Info($"Disposing '{items.Item1}' dest stream");
                items.Item2.Dispose();
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Cannot dispose '{items.Item1}' dest stream");
            }

            try
            {
                Log.Info($"Disposing '{items.Item1}' src stream");
                items.Item3.Dispose();
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Cannot dispose '{items.Item1}' src stream");
            }
        }

        public Task<UpdaterParams> PrepareUpdaterParamsAsync()
        {
            var @params = new UpdaterParams
            {
                CallType = UpdaterCallType.Upgrader,
                NewVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                ProductName = DorlaTorProcess.ProductName,
                ZipFile = context.YHxW7mahlY().ZipFile,
                InstallationDirectory = DorlaTorProcess.ExeDir
            };

            if (!File.Exists(@params.ZipFile))
            {
                Log.Error("Zip file with updates not found");

                return Task.FromResult<UpdaterParams>(null);
            }

            var files = ExtractUpdate(@params.ZipFile);
            // A null result means extraction failed. An archive with no file entries gives an
            // empty array, and both cases stop the update.
            if (files == null || files.Length == 0)
            {
                Log.Error("No files found to upgrade after zip extract");

                return Task.FromResult<UpdaterParams>(null);
            }

            @params.Files = files;

            return Task.FromResult(@params);
        }

        private string[] ExtractUpdate(string a)
        {
            var tempDir = DorlaTorProcess.GetExtractedUpdateDirectory();
            Log.Info($"Unzipping update to {tempDir}");

            try
            {
                // necessary if we have extracted old update (probably our crashed)
                try
                {
                    // Only a missing folder is tolerated here. Any other failure falls to the
                    // outer catch and the extraction returns null.
                    Directory.Delete(tempDir, true);
                }
                catch (DirectoryNotFoundException) { }

                Directory.CreateDirectory(tempDir);

                var files = new List<string>();

                using (var zipFile = ArchiveFactory.Open(a))
                {
                    foreach (var entry in zipFile.Entries.Where(entry => !entry.IsDirectory))
                    {
                        Log.Info($"Extracting {entry.Key}...");
                        entry.WriteToDirectory(tempDir, new SharpCompress.Common.ExtractionOptions { ExtractFullPath = true, Overwrite = true });
                        // Archive keys use '/'. They are stored with '\' because they are later
                        // combined with both the install and extract folders as relative paths.
                        files.Add(entry.Key.Replace('/', '\\'));
                    }
                }

                // Entries whose key ends with a separator are dropped, so only real file paths are
                // returned.
                return files.Where(file => !file.EndsWith("\\")).ToArray();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unexpected error during extracting zip");
                return null;
            }
        }

        /// <summary>
        /// Returns true if the given migration step has already been performed
        /// (tracked in a registry marker under a self-owned subtree).
        /// </summary>
        private static bool HasLogsArchived(string name)
        {
            return RegistryManager.DoesKeyExist(LEGACY_MIGRATIONS_KEY_PATH) &&
                   RegistryManager.ValueExists(LEGACY_MIGRATIONS_KEY_PATH, name);
        }

        /// <summary>
        /// Writes the persistent registry marker indicating that the given migration step has completed.
        /// The value holds a UTC timestamp.
        /// </summary>
        private static void SetLogsArchived(string name)
        {
            RegistryManager.CreateKeyAndSetValue(LEGACY_MIGRATIONS_KEY_PATH, name, DateTime.UtcNow.ToString("o"));
        }

        /// <summary>
        /// Moves all content currently present in the legacy log locations (the system profile logs
        /// folder and the "Log" folder of every app data folder) into a per-run
        /// archived_logs_&lt;timestamp&gt; folder inside each of these locations.
        /// </summary>
        private void ArchiveLegacyLogs()
        {
            // One timestamp is shared by every folder, so all archives from a single run carry the
            // same name, for example "archived_logs_20240101_120000".
            var timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");

            // 1) svc profile ProgramData logs folder
            ArchiveLogFolder(DorlaTorProcess.GetSvcLogAppDataDirectory(), timestamp);

            // 2+3) user and root profile AppData logs folders
            foreach (var appDataLogsDir in GetCandidateFolders())
            {
                ArchiveLogFolder(Path.Combine(appDataLogsDir, "Log"), timestamp);
            }
        }

        /// <summary>
        /// Archives every top-level entry of a single legacy log directory into an
        /// archived_logs_&lt;timestamp&gt; subfolder created inside the same source directory.
        /// No-op when the source directory does not exist.
        /// </summary>
        /// <param name="sourceDir">Source log directory to archive.</param>
        /// <param name="timestamp">Timestamp suffix (yyyyMMdd_HHmmss) used to build the archive sub folder name.</param>
        internal void ArchiveLogFolder(string sourceDir, string timestamp)
        {
            if (!Directory.Exists(sourceDir))
            {
                return;
            }

            var archDir = Path.Combine(sourceDir, "archived_logs_" + timestamp);

            // Snapshot the entries once so the just-created archive folder is never moved into itself.
            foreach (var entry in Directory.GetFileSystemEntries(sourceDir))
            {
                try
                {
                    // The archive folder is created only when the source has at least one entry. A
                    // failure while creating it is logged per entry.
                    if (!Directory.Exists(archDir))
                    {
                        Directory.CreateDirectory(archDir);
                    }

                    var target = Path.Combine(archDir, Path.GetFileName(entry));

                    if (Directory.Exists(entry))
                    {
                        Directory.Move(entry, target);
                    }
                    else
                    {
                        File.Move(entry, target);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn(ex, $"Cannot archive '{entry}' into '{archDir}', skipping");
                }
            }
        }

        /// <summary>
        /// Yields the app data folders of the loaded user profiles and of the current profile
        /// </summary>
        /// <returns></returns>
        private IEnumerable<string> GetCandidateFolders()
        {
            #region Users

            using (var key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\hivelist"))
            {
                var list = key.GetValueNames();
                const string usersPath = @"\REGISTRY\USER\";
            
                // Every loaded hive under \REGISTRY\USER is listed, so one profile may show up
                // more than once.
                foreach (var username in
                       list.Where(x => x.StartsWith(usersPath, StringComparison.OrdinalIgnoreCase)))
                {
                    // The range keeps the last backslash. "\REGISTRY\USER\S-1-5-18" gives
                    // "\S-1-5-18", which is passed to GetAppDataPath as it is.
                    var SId = username[username.LastIndexOf('\\')..];
                    var path = DorlaTorProcess.GetAppDataPath(SId);
                    if (!string.IsNullOrEmpty(path))
                    {
                        yield return path;
                    }
                }
            }

            #endregion

            #region Root

            {
                var path = DorlaTorProcess.GetAppDataPath();
                // The current profile's path is yielded even when empty. Callers check that the
                // directory exists.
                yield return path;
            }

            #endregion
        }
    }
}
