/*
 * Downloads, checks and launches application updates, and records each install attempt so that
 * failed updates can be counted across restarts. A download runs as one shared background task:
 * StartDownloadWithToken starts it, later callers join it, and CancelDownloadUpdateTask cancels it
 * and waits for it. PerformAutoUpdateIfRequired runs the apply path. It removes any leftover
 * extracted updater, then extracts update.zip, checks the new updater's signature and version,
 * checks disk space, and starts that updater with a JSON argument file. A file watcher on the
 * updates folder and the persisted state keep the recorded downloaded version in line with the zip
 * on disk. The _lock object serialises download start-up, updater launch and updater removal; the
 * last two only try it without waiting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Misc;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.Security;
using DorlaTor.Core.Storage;
using DorlaTor.Core.Updater;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiInterface;
using SharpCompress.Archives;
using SharpCompress.Archives.Rar;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;

namespace Service.AgentUpdates
{
    public class AgentUpdatesService : IAgentUpdatesSvc, ISessionEventListener
    {
        /// <summary>
        /// Persisted through FileStorage in the updates directory, so the attempt counters survive
        /// the restart that an update causes.
        /// </summary>
        public class AgentUpdatesState
        {
            /// <summary>
            /// Version held in update.zip; set to new Version(), that is 0.0, when the watcher sees
            /// the zip deleted.
            /// </summary>
            public Version DownloadedUpdateVersion { get; set; }
            public Version AttemptedUpdateVersion { get; set; }
            /// <summary>
            /// Number of updater launches for AttemptedUpdateVersion; reset to 0 by the constructor
            /// once the running version equals the attempted one.
            /// </summary>
            public int UpdateAttemptsCount { get; set; }
        }

        private readonly VpnConnectionManager _vpnManager;
        private readonly UserSettingsStore _userSettings;
        private readonly EventReporter2 _eventReporter;
        private readonly FileSystemWatcher _dirWatcher;
        /// <summary>
        /// Highest percentage broadcast so far; progress is only sent when it rises, and it is
        /// reset to 0 when a download task ends.
        /// </summary>
        private int _latestProgress;
        private readonly object _lock;
        /// <summary>
        /// Non-null while a download is running; the task's finally block clears it under _lock, so
        /// later calls start a fresh download.
        /// </summary>
        private Task<bool> _updateTask;
        /// <summary>
        /// Replaced by StartDownloadUpdateTask once cancelled, because a cancelled source cannot be
        /// reused.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private readonly FileStorage<AgentUpdatesState> _stateStorage;
        private readonly AgentUpdatesState _state;
        private IServerCallInvoker _grpcSrv;
        /// <summary>
        /// Outcome passed to OnUpgradeCompleted; null once the success event has been sent or when
        /// nothing was reported.
        /// </summary>
        private bool? _postUpgradeAttempt;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly HttpRequestFactory _networkManager;
        private readonly FileOperations _fileManager;

        /// <summary>
        /// Returns the Updates folder under the app data directory, creating it on each call if
        /// absent, so callers can rely on it existing.
        /// </summary>
        static string GetTmpUpdatesDirectory()
        {
            string tmpDirName = DorlaTorProcess.GetAppDataDirectory("Updates");

            if (!Directory.Exists(tmpDirName))
                Directory.CreateDirectory(tmpDirName);
            return tmpDirName;
        }

        /// <summary>
        /// Creates the folder on demand; ExtractUpdateZip relies on this after deleting it
        /// recursively.
        /// </summary>
        static string GetExtractedUpdateDirName()
        {
            string extractedUpdateDirName = DorlaTorProcess.GetExtractedUpdateDirectory();

            if (!Directory.Exists(extractedUpdateDirName))
                Directory.CreateDirectory(extractedUpdateDirName);
            return extractedUpdateDirName;
        }

        public static string GetUpdateZipPath()
        {
            return Path.Combine(GetTmpUpdatesDirectory(), "update.zip");
        }

        public AgentUpdatesService(VpnConnectionManager vpnManager, UserSettingsStore userSettings, IServerCallInvoker srv, EventReporter2 eventReporter, HttpRequestFactory networkManager, FileOperations fileManager)
        {
            // The watcher is created before the state is loaded, but its handlers are attached at
            // the end of the constructor.
            _dirWatcher = new FileSystemWatcher(GetTmpUpdatesDirectory())
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.CreationTime,
                Filter = "update.zip",
                EnableRaisingEvents = true
            };

            _lock = new object();
            _cancellationTokenSource = new CancellationTokenSource();

            _stateStorage = FileStorage<AgentUpdatesState>.ForDirectory(GetTmpUpdatesDirectory());

            _grpcSrv = srv;
            // Registers this instance as the handler for IAgentUpdatesSvc calls coming through the
            // server call invoker.
            _grpcSrv.RegisterCallHandler(typeof(IAgentUpdatesSvc), this);
            _vpnManager = vpnManager;
            _userSettings = userSettings;
            _eventReporter = eventReporter;
            _networkManager = networkManager;
            _fileManager = fileManager;

            _state = _stateStorage.Load();

            // Starting up on the attempted version means the previous updater run worked, so the
            // counters are cleared and saved. Example: attempted 2.1, now running 2.1, so the
            // count goes from 2 to 0.
            if (Utils.GetCurrentAppVersion == _state.AttemptedUpdateVersion)
            {
                // If we are running the attempted version then it seems it succeed.
                _state.UpdateAttemptsCount = 0;
                _state.AttemptedUpdateVersion = null;
                _stateStorage.Save(_state);
                _logger.Info($"Update to {Utils.GetCurrentAppVersion} succeeded, resetting attempt count");
            }

            _dirWatcher.Created += OnUpdateFileChanged;
            _dirWatcher.Changed += OnUpdateFileChanged;
            _dirWatcher.Deleted += OnUpdateFileChanged;
        }

        /// <summary>
        /// Completes synchronously; the count includes attempts that are still in progress, because
        /// StartConsoleUpdaterProcess increments it before the updater runs.
        /// </summary>
        public async Task<int> GetFailedUpdatesCount()
        {
            return _state.UpdateAttemptsCount;
        }

        /// <summary>
        /// Lets a new download start after CancelDownloadUpdateTask; without this a cancelled token
        /// would stop every later download at once.
        /// </summary>
        public Task<bool> StartDownloadUpdateTask(bool silent)
        {
            lock (_lock)
            {
                if (_cancellationTokenSource.IsCancellationRequested)
                    _cancellationTokenSource = new CancellationTokenSource();
            }

            return StartDownloadWithToken(silent, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Fire-and-forget: it waits until the VPN is Connected or Disconnected before starting a
        /// silent download, and its result is discarded.
        /// </summary>
        public async void StartAutoUpdate()
        {
            await _vpnManager.WaitForState(new[] { VPNConnectionState.Connected, VPNConnectionState.Disconnected });

            StartDownloadUpdateTask(true);
        }

        /// <summary>
        /// Returns false when no config is loaded or no update is needed, and true when the latest
        /// zip is already on disk. Otherwise it returns the running download, joined or newly
        /// started, which yields true on success.
        /// </summary>
        public Task<bool> StartDownloadWithToken(bool silent, CancellationToken ct)
        {
            _logger.Debug( $"StartDownloadUpdateTaskWithCT() Start");
            var currentVersion = Utils.GetCurrentAppVersion;
            if (WebApi.AppConfig == null)
            {
                _logger.Debug($"Can't detect latest version, please login first if using CLI");
                return Task.FromResult(false);
            }
            var latestAvailableVersion = new Version(WebApi.AppConfig.LatestVersion);

            lock (_lock)
            {
                // Both version checks and the _updateTask test run under _lock, so two callers
                // cannot both start a download.
                if (!VersionHelper.NeedUpdateTo(currentVersion, latestAvailableVersion))
                {
                    // The required version is already installed
                    _logger.Debug($"Version {currentVersion} does not require update to {latestAvailableVersion}, skipping");
                    _logger.Debug($"StartDownloadUpdateTaskWithCT() Finish");
                    return Task.FromResult(false);
                }

                // The recorded downloaded version is trusted only if the zip still exists;
                // otherwise execution falls through and downloads again.
                if (!VersionHelper.NeedUpdateTo(_state.DownloadedUpdateVersion, latestAvailableVersion))
                {
                    // The required version is already downloaded
                    if (_fileManager.FileExists(GetUpdateZipPath()))
                    {
                        _logger.Debug($"Version {latestAvailableVersion} is already downloaded, skipping");
                        _logger.Debug($"StartDownloadUpdateTaskWithCT() Finish");
                        return Task.FromResult(true);
                    }
                    else
                    {
                        _logger.Warn($"Version {latestAvailableVersion} is marked as already " +
                                     $"downloaded, but install.msi is missing!");
                    }
                }

                if (_updateTask != null)
                {
                    _logger.Debug("Already downloading, skipping duplicate task");
                    _logger.Debug($"StartDownloadUpdateTaskWithCT() Finish");
                    // Joins the running download, but if this caller's token is cancelled first
                    // the returned task is cancelled while the download keeps running. WhenAny
                    // yields a Task<Task<bool>>, which Unwrap flattens.
                    return Task.WhenAny(_updateTask, DelayUntilCancelled<bool>(ct)).Unwrap();
                }

                string url = WebApi.AppConfig.GetLinkAutoUpdate();
                // Task.Run is not given the token, so a cancellation inside the body faults the
                // task with OperationCanceledException rather than marking it cancelled.
                _updateTask = Task.Run(() =>
                {
                    try
                    {
                        DownloadTaskBody(url, ct);
                    }
                    catch (Exception e)
                    {
                        // This also runs on cancellation, so a partial zip is never left as if it
                        // were complete; the deletion also fires the watcher.
                        DeleteDownloadedInstaller();
                        throw;
                    }
                    finally
                    {
                        lock (_lock)
                        {
                            _updateTask = null;
                        }
                        // Runs after the task slot is cleared, so a new download can start before
                        // this reset.
                        _latestProgress = 0;
                        _logger.Debug("Current Download Task finished");
                    }

                    return true;
                });

                // wait 10 min and retry if failed
                _updateTask.ContinueWith(async t =>
                {
                    // Only silent (automatic) downloads retry themselves; interactive callers get
                    // the fault through the returned task.
                    if (silent)
                    {
                        bool downloadAgain = false;

                        if (t.Exception != null)
                        {
                            _logger.Warn(t.Exception, $"Failure when downloading update from address {url}: " +
                                                      $"{t.Exception.InnerException?.Message}, will retry in 10 minutes");
                            downloadAgain = true;
                        }

                        // After a successful download DownloadedUpdateVersion equals the latest
                        // version and no retry happens. If the zip went missing, the recorded
                        // version is still older, so another download is scheduled.
                        if (VersionHelper.NeedUpdateTo(_state.DownloadedUpdateVersion, latestAvailableVersion))
                        {
                            // Some other version was downloaded, initiate update for it
                            downloadAgain = true;
                        }

                            if (!downloadAgain)
                        {
                            return;
                        }

                        // After a cancellation this delay throws at once because ct is already
                        // cancelled, so a cancelled download is not retried.
                        await Task.Delay(TimeSpan.FromMinutes(10), ct);
                        StartDownloadWithToken(silent: true, ct: ct);
                    }
                }, TaskContinuationOptions.NotOnCanceled);
            }

            _logger.Debug($"StartDownloadUpdateTaskWithCT() Finish");
            return _updateTask;
        }

        /// <summary>
        /// Errors are logged, not thrown; a successful delete raises the watcher's Deleted event,
        /// which resets the recorded downloaded version.
        /// </summary>
        public Task DeleteDownloadedInstaller()
        {
            try
            {
                if (_fileManager.FileExists(GetUpdateZipPath()))
                {
                    _fileManager.DeleteFile(GetUpdateZipPath());
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, $"Cannot remove update file {GetUpdateZipPath()}");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns false without side effects beyond CanApplyUpdateNow's own, which may remove a
        /// leftover updater or start a download.
        /// </summary>
        public Task<bool> PerformAutoUpdateIfRequired()
        {
            if (!CanApplyUpdateNow())
            {
                return Task.FromResult(false);
            }

            return ExecuteUpdater();
        }

        /// <summary>
        /// Returns true when the updater was launched and also when another holder has _lock. It
        /// returns false for any failed precondition or exception; each failure sends
        /// UPGRADE_FAILED.
        /// </summary>
        public virtual Task<bool> ExecuteUpdater()
        { 
            _eventReporter.TrackEvent(ReportingEvent.BuildEvent("Upgrade", "UPGRADE_STARTED"));

            _logger.Info("Starting ExecuteUpdater");

            // No more than one concurrent update
            bool lockHasTaken = false;
            // A zero timeout means it never waits: if a download start-up or updater removal holds
            // _lock, this call gives up at once.
            Monitor.TryEnter(_lock, 0, ref lockHasTaken);
            if (!lockHasTaken)
            {
                _logger.Info("ExecuteUpdater cannot obtain lock");
                return Task.FromResult(true);
            }
            try
            {
                BasicLogger.StartFlow("UPDATE");

                // Terminate all instances of updater, so file system is unlocked
                // for opening\writing\removing
                if (IsUpdaterProcessAlreadyRunning())
                {
                    _logger.Info("Updater process is already running, cancelling ExecuteUpdater");
                    return Task.FromResult(false);
                }

                // May be null if no config is loaded; VerifyUpdateFiles then fails its version
                // comparison against null.
                var latestVersion = WebApi.AppConfig?.LatestVersion;
                var zipPath = GetUpdateZipPath();
                // Prepare arguments for Updater.
                var updaterParams = new UpdaterParams
                {
                    CallType = UpdaterCallType.Update,
                    NewVersion = latestVersion,
                    ProductName = DorlaTorProcess.ProductName,
                    ZipFile = zipPath,
                    InstallationDirectory = DorlaTorProcess.ExeDir
                };

                if (!_fileManager.FileExists(zipPath))
                {
                    _logger.Error("Zip file with updates not found");
                    _eventReporter.TrackEvent(ReportingEvent.BuildEvent("Upgrade", "UPGRADE_FAILED")
                  .WithError("", "Zip file with updates not found"));
                    return Task.FromResult(false);
                }

                // Extract updates in temp directory.
                var files = ExtractUpdateZip(zipPath);
                // ExtractUpdateZip returns null on any extraction error, so null and an empty
                // archive are both treated as nothing to install.
                if (files == null || files.Length == 0)
                {
                    BasicLogger.Error("UPDATE", 1, "No files found to upgrade after zip extract");
                    _eventReporter.TrackEvent(ReportingEvent.BuildEvent("Upgrade", "UPGRADE_FAILED")
                  .WithError("", "No files found to upgrade after zip extract"));
                    return Task.FromResult(false);
                }

                // The extracted paths are relative to the extraction folder and use backslashes,
                // as produced by ExtractUpdateZip.
                updaterParams.Files = files;

                // Verify digital signatures and versions for updater and service executables.
                if (!VerifyUpdateFiles(latestVersion))
                {
                    BasicLogger.Error("UPDATE", 2, "There are errors during files verification");
                    _eventReporter.TrackEvent(ReportingEvent.BuildEvent("Upgrade", "UPGRADE_FAILED")
                  .WithError("", "There are errors during files verification"));
                    return Task.FromResult(false);
                }

                _logger.Info("Signatures and versions verification passed");

                if (!UpdaterHelper.IsDiskSpaceEnough(out var availableBytes, out var requiredBytes, files))
                {
                    _logger.Warn($"No disk space available for upgrade. Available: {availableBytes} required: {requiredBytes}");
                    _eventReporter.TrackEvent(ReportingEvent.BuildEvent("Upgrade", "UPGRADE_FAILED")
                  .WithError("", $"No disk space available for upgrade. Available: {availableBytes} required: {requiredBytes}"));
                    return Task.FromResult(false);
                }

                // Start the Updater process.
                StartConsoleUpdaterProcess(updaterParams);
                // True here means the updater process started, not that the update finished; the
                // result arrives later through OnUpgradeCompleted.
                return Task.FromResult(true);
            }
            catch (Exception e)
            {
                _logger.Warn(e, "Cannot execute update");

                _eventReporter.TrackEvent(ReportingEvent.BuildEvent("Upgrade", "UPGRADE_FAILED")
               .WithErrorAndCallStack(string.Empty, e.Message, e.StackTrace));

                BasicLogger.Error("UPDATE", 3, "Update failed with exception: " + e.Message, e.StackTrace);
                return Task.FromResult(false);
            }
            finally
            {
                // Reached only after the lock was taken, because the early return for a busy lock
                // sits before the try.
                Monitor.Exit(_lock);
                BasicLogger.FinishFlow("UPDATE");
            }
        }

        /// <summary>
        /// A false result is stored but never produces an event; only true leads to
        /// UPGRADE_SUCCEED.
        /// </summary>
        public Task OnUpgradeCompleted(bool success)
        {
            _postUpgradeAttempt = success;

            TryTrackPostUpgradeSuccess();
            return Task.CompletedTask;
        }

        bool IsUpdaterProcessAlreadyRunning()
        {
            // GetProcessesByName expects a name without extension, so "<ProductName>.Updater.exe"
            // is reduced to "<ProductName>.Updater".
            return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(DorlaTorProcess.ProductName + ".Updater.exe")).Any();
        }

        /// <summary>
        /// ArchiveFactory.Open picks the reader from the archive content, so zip and rar archives
        /// are both accepted despite the file name.
        /// </summary>
        protected string[] ExtractUpdateZip(string zipPath)
        {
            BasicLogger.Info("UPDATE", 1, "Unzipping update");

            try
            {
                // Clears earlier extractions so no stale files stay beside the new ones;
                // GetExtractedUpdateDirName recreates the folder on the next call.
                _fileManager.DeleteDirectory(GetExtractedUpdateDirName(), true);

                var entryKeys = new List<string>();
                using (IArchive archive = ArchiveFactory.Open(zipPath))
                {
                    foreach (var entry in archive.Entries.Where(entry => !entry.IsDirectory))
                    {
                        entry.WriteToDirectory(GetExtractedUpdateDirName(), new ExtractionOptions
                        {
                            ExtractFullPath = true,
                            Overwrite = true
                        });
                        // Keys are turned into Windows relative paths, for example "bin/app.dll"
                        // becomes "bin\app.dll".
                        entryKeys.Add(entry.Key.Replace('/', '\\'));
                    }
                }
                // Drops any key ending in a separator, so only file paths reach the disk-space
                // check and the updater.
                return entryKeys.Where(file => !file.EndsWith("\\")).ToArray();
            }
            catch (Exception e)
            {
                BasicLogger.Error("UPDATE", 1, "Unexpected error during extracting zip: " + e.Message, e.StackTrace);
            }

            return null;
        }

        /// <summary>
        /// Only the extracted updater executable is checked. Its signature must pass against the
        /// issuer recorded for the current updater or the one recorded for the service. Its file
        /// version must also exactly match latestVersion.
        /// </summary>
        protected bool VerifyUpdateFiles(string latestVersion)
        {
            BasicLogger.Info("UPDATE", 2, "Verifying update");

            try
            {
                string updatedUpdaterPath = GetExtractedUpdateDirName() + @"\" +
                                            DorlaTorProcess.ProductName + ".Updater.exe";

                // The validation records of the installed service and updater give the expected
                // certificate issuers; a missing record throws and ends in false.
                var serviceFileValidationRecord = FilesToValidateInitializer.GetFilesToValidate().FirstOrDefault(file => file.FileName == DorlaTorProcess.ServiceExePath);
                if (serviceFileValidationRecord == null)
                {
                    throw new Exception("Missing service file validation record");
                }

                var currentUpdaterValidationRecord = FilesToValidateInitializer.GetFilesToValidate().FirstOrDefault(file => file.FileName == DorlaTorProcess.UpdaterExePath);
                if (currentUpdaterValidationRecord == null)
                {
                    throw new Exception("Missing updater file validation record");
                }

                var updaterVsCurrentUpdaterValidationItem = new FileToValidate();
                updaterVsCurrentUpdaterValidationItem.FileName = updatedUpdaterPath;
                updaterVsCurrentUpdaterValidationItem.CertificateHash = null;
                updaterVsCurrentUpdaterValidationItem.IssuedTo = currentUpdaterValidationRecord.IssuedTo;

                var updaterValidationItem = new FileToValidate
                {
                    FileName = updatedUpdaterPath,
                    CertificateHash = null,
                    IssuedTo = serviceFileValidationRecord.IssuedTo
                };

                // Both checks must fail to reject the file; the second runs only when the first
                // fails, so the logged error can include both messages.
                if (!FileIntegrityValidation.CertificateIsValid(updaterVsCurrentUpdaterValidationItem, out string updaterVsCurrentUpdaterSignatureError) &&
                    !FileIntegrityValidation.CertificateIsValid(updaterValidationItem, out string updaterSignatureError))
                {
                    BasicLogger.Error("UPDATE", 2,
                                      $"Upgrade validation error for file {Path.GetFileName(updatedUpdaterPath)}: {updaterVsCurrentUpdaterSignatureError} {updaterSignatureError}");
                    return false;
                }

                var updatedUpdaterVersion = FileVersionInfo.GetVersionInfo(updatedUpdaterPath).FileVersion;
                if (updatedUpdaterVersion != latestVersion)
                {
                    BasicLogger.Error("UPDATE", 2,
                                      $"Version check error for file {Path.GetFileName(updatedUpdaterPath)}: version {updatedUpdaterVersion}, but expected {latestVersion}");
                    return false;
                }
            }
            catch (Exception e)
            {
                BasicLogger.Error("UPDATE", 2, "Unexpected error during files verification: " + e.Message, e.StackTrace);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs the newly extracted updater, not the installed one, and throws if the process
        /// cannot start; ExecuteUpdater turns that into UPGRADE_FAILED.
        /// </summary>
        void StartConsoleUpdaterProcess(UpdaterParams callArgs)
        {
            BasicLogger.Info("UPDATE", 3, "Starting update");

            // Counting per version: with downloaded 2.1 and attempted null the count becomes 1; a
            // second launch for 2.1 makes it 2; a new download of 2.2 sets it back to 1.
            if (_state.AttemptedUpdateVersion != _state.DownloadedUpdateVersion)
            {
                // Attempting to update to a new version, reset counters
                _state.AttemptedUpdateVersion = _state.DownloadedUpdateVersion;
                _state.UpdateAttemptsCount = 1;
            }
            else
            {
                _state.UpdateAttemptsCount++;
            }

            // Saved before launching because the updater may replace this process before any later
            // save could run.
            _stateStorage.Save(_state);

            _logger.Info($"Attempt {_state.UpdateAttemptsCount} to install update {_state.AttemptedUpdateVersion}");

            _logger.Info("Starting updater process");
            string updaterPath = Path.Combine(GetExtractedUpdateDirName(), $"{DorlaTorProcess.ProductName}.Updater.exe");
            string callArgsJson = JsonConvert.SerializeObject(callArgs);
            string callArgsJsonFileName = Path.Combine(GetExtractedUpdateDirName(), "callargs.json");
            // The parameters go through a file in the extraction folder and only its path is
            // passed, as /update:<path>.
            _fileManager.WriteAllText(callArgsJsonFileName, callArgsJson);
            if (!ProcessExtensions.TryExecute(updaterPath, new object[] { $"/update:{callArgsJsonFileName}" }, out _))
            {
                throw new Exception("Cannot start updater process");
            }
        }

        void TryTrackPostUpgradeSuccess()
        {
            if (_eventReporter.GetCurrentSession() == null || _postUpgradeAttempt != true)
            {
                return;
            }
            // Sends UPGRADE_SUCCEED only when a reporting session exists. Otherwise it is retried
            // from OnSessionStarted. It is sent only when OnUpgradeCompleted reported
            // success.
            _eventReporter.TrackEvent(ReportingEvent.BuildEvent("Upgrade", "UPGRADE_SUCCEED"));
            // Clearing the flag makes the success event go out once, even if more sessions start.
            _postUpgradeAttempt = null;
        }

        /// <summary>
        /// Returns true when no extracted updater is left. Otherwise it deletes that updater,
        /// trying up to 5 times one second apart, about 4 seconds at most. It returns false if
        /// _lock is busy or every attempt fails.
        /// </summary>
        protected bool TryRemoveUpdater()
        {
            string updaterPath = Path.Combine(GetExtractedUpdateDirName(), DorlaTorProcess.ProductName + ".Updater.exe");
            if (!_fileManager.FileExists(updaterPath))
            {
                // No updater executable, so updaterserivce.exe was started after update and after cleanup
                return true;
            }

            bool lockHasTaken = false;
            // Holding _lock for the whole retry loop means a concurrent ExecuteUpdater returns at
            // once instead of extracting over the file being removed.
            Monitor.TryEnter(_lock, 0, ref lockHasTaken);
            if (!lockHasTaken)
            {
                _logger.Info($"Cannot remove {updaterPath}, other update activity is running...");
                return false;
            }

            try
            {
                _logger.Info("Removing " + updaterPath + "...");

                // attempts is decremented before each try, so the fifth failure sees 0 and stops
                // without sleeping.
                int attempts = 5;
                while (true)
                {
                    attempts--;

                    try
                    {
                        _fileManager.DeleteFile(updaterPath);
                        _logger.Info(updaterPath + " removed");
                        return true;
                    }
                    catch (Exception e)
                    {
                        if (attempts == 0)
                        {
                            _logger.Warn(e, "Cannot remove updater executable");
                            return false;
                        }
                    }

                    Thread.Sleep(1000);
                }
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        /// <summary>
        /// Blocks the caller until the running download ends; cancellation is only seen between
        /// stream reads, so a slow read delays the return.
        /// </summary>
        public Task CancelDownloadUpdateTask()
        {
            _logger.Debug( $"CancelDownloadUpdateTask() Start");
            Task<bool> task = null;

            lock (_lock)
            {
                if (!_cancellationTokenSource.IsCancellationRequested)
                    _cancellationTokenSource.Cancel();
                // The task clears _updateTask in its finally block, so it is copied while the lock
                // is held before waiting on it.
                task = _updateTask;   // cache in to local variable
            }

            if (task != null)
            {
                try
                {
                    // Cancellation ends as an AggregateException wrapping
                    // OperationCanceledException and is swallowed; any other download failure is
                    // rethrown here.
                    task.Wait();
                }
                catch (AggregateException e) when (e.InnerException != null && e.InnerException is OperationCanceledException)
                {
                    _logger.Debug("Canceled!!!");
                }
            }

            _logger.Debug( $"CancelDownloadUpdateTask() Finish");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Writes the response into update.zip with up to 3 attempts 5 seconds apart, then records
        /// the latest version if the file exists. Cancellation is excluded from the retry filter,
        /// so it is thrown at once.
        /// </summary>
        private void DownloadTaskBody(string url, CancellationToken ct)
        {
            var retriesLeft = 3;
            _logger.Debug($"DownloadTaskBody() Start");
            while (retriesLeft > 0)
            {
                try
                {
                    _logger.Debug($"Downloading {url} to {GetUpdateZipPath()}, retries left = {retriesLeft}");

                    // Each attempt builds a new request and reopens the zip with FileMode.Create,
                    // so a failed partial attempt is overwritten.
                    var request = _networkManager.CreateHttpRequest(url);
                    _networkManager.SetHttpRequestMethod(request, "GET");
                    using (var response = _networkManager.GetHttpResponse(request))
                    {
                        var contentLength = response.ContentLength;
                        using (FileStream outputFs = new FileStream(GetUpdateZipPath(), FileMode.Create))
                        {
                            using (Stream inputStream = response.GetResponseStream())
                            {
                                byte[] buffer = new byte[100000];
                                int readed;
                                long totalReaded = 0;

                                while ((readed = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    // Checked after each read, so cancellation takes effect within
                                    // one buffer of up to 100000 bytes.
                                    ct.ThrowIfCancellationRequested();

                                    outputFs.Write(buffer, 0, readed);
                                    totalReaded += readed;

                                    // Example: 50000 of 200000 bytes gives 25. Casting truncates,
                                    // so a value is broadcast only when the whole percent rises,
                                    // at most once per percent.
                                    short currentProgress = (short)(totalReaded * 100.0 / contentLength);
                                    // _latestProgress is not reset between retries, so after a
                                    // failed attempt progress is only broadcast again once the new
                                    // attempt passes the earlier peak.
                                    if (currentProgress > _latestProgress)
                                    {
                                        _latestProgress = currentProgress;
                                        _grpcSrv.BroadcastCallback(typeof(IAgentUpdatesCallback), nameof(IAgentUpdatesCallback.OnDowloadProgress), currentProgress);
                                    }
                                }
                            }
                        }
                    }

                    break;
                }
                catch (Exception e) when (!(e is OperationCanceledException))
                {
                    --retriesLeft;
                    if (retriesLeft == 0)
                    {
                        _logger.Error(e, $"Error downloading update");
                        throw;
                    }
                    else
                    {
                        // Blocks the pool thread during the pause; the token is not checked until
                        // the next read.
                        Thread.Sleep(5 * 1000);
                        continue;
                    }
                }
            }

            // The version recorded is read from the config again here, not taken from the version
            // captured when the download started.
            if (!_fileManager.FileExists(GetUpdateZipPath()))
                _logger.Warn("Weird! Downloaded file " + GetUpdateZipPath() + " is missing!");
            else
                SetDownloadedVersion(new Version(WebApi.AppConfig.LatestVersion)); // Finalize downloading
                _logger.Debug($"DownloadTaskBody() Finish");
        }

        /// <summary>
        /// Checks whether an update can be performed or not.
        /// </summary>
        /// <returns>True, if it should perform an update, false otherwise.</returns>
        bool CanApplyUpdateNow()
        {
            // The leftover updater is removed first, because a new extraction writes an updater to
            // the same path.
            if (!TryRemoveUpdater())
            {
                // Something wrong with updater file
                return false;
            }

            if (WebApi.AppConfig == null || !VersionHelper.NeedUpdateTo(Utils.GetCurrentAppVersion, new Version(WebApi.AppConfig.LatestVersion)))
            {
                // The required version is already installed, nothing to do
                return false;
            }

            // Without a zip nothing can be applied yet; with automatic updates on, a background
            // download starts and a later call can apply it.
            if (!_fileManager.FileExists(GetUpdateZipPath()))
            {
                // Detect latest version, but the required version is not downloaded yet,
                // it's useless to continue
                if (_userSettings.GetSettings().AutomaticUpdates)
                {
                    StartAutoUpdate();
                }

                return false;
            }

            // The result depends only on the automatic-updates setting; a null settings object
            // counts as off.
            return _userSettings.GetSettings()?.AutomaticUpdates ?? false;
        }

        protected void OnUpdateFileChanged(object sender, FileSystemEventArgs e)
        {
            // The watcher already filters on update.zip, and this check repeats it
            // case-insensitively.
            if (!("update.zip").Equals(e.Name, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _logger.Trace($"OnUpdateFileChanged {e.Name} {e.ChangeType}");

            // Only deletion changes state: creation and changes are logged, and the version is
            // recorded after the download loop instead.
            if (e.ChangeType == WatcherChangeTypes.Deleted)
            {
                // Update installer was deleted, wipe the downloaded version
                SetDownloadedVersion(new Version());
            }
        }

        /// <summary>
        /// Every change is saved and mirrored to the registry, so the stored state and registry
        /// value stay in step.
        /// </summary>
        protected void SetDownloadedVersion(Version downloadedVersion)
        {
            _state.DownloadedUpdateVersion = downloadedVersion;
            _stateStorage.Save(_state);

            AddDownloadedUpdateVersionToRun();
        }

        private void AddDownloadedUpdateVersionToRun()
        {
            // Kept under a per-product key in the SOFTWARE hive; the value exists only while a
            // newer update zip is on disk.
            var key = @"SOFTWARE\" + DorlaTorProcess.ProductName;
            var regValue = Constants.DownloadedUpdateVersionRegVal;
            var version = _state.DownloadedUpdateVersion;

            // The value is written only when the zip exists and its version is newer than the
            // running one; otherwise it is deleted, as after a deletion resets the version to 0.0.
            if (_fileManager.FileExists(GetUpdateZipPath()) &&VersionHelper.NeedUpdateTo(Utils.GetCurrentAppVersion, version))
            {
                RegistryManager.SetValue(key, regValue, version);
            }
            else
            {
                RegistryManager.DeleteValue(key, regValue);
            }
        }

        /// <summary>
        /// Starting a session can begin an automatic download when the setting is on; the download
        /// still waits for a settled VPN state.
        /// </summary>
        void ISessionEventListener.OnSessionStarting(SessionEventArgs args)
        {
            // Execute updater to apply downloaded update if allowed
            if (_userSettings.GetSettings().AutomaticUpdates)
            {
                StartAutoUpdate();
            }
        }

        /// <summary>
        /// Sends a post-upgrade success that was held back because no reporting session existed
        /// when OnUpgradeCompleted ran.
        /// </summary>
        void ISessionEventListener.OnSessionStarted(SessionEventArgs args)
        {
            TryTrackPostUpgradeSuccess();
        }

        void ISessionEventListener.OnSessionEnded(SessionEventArgs args)
        {
        }

        /// <summary>
        /// Never completes normally: Task.Delay(-1, ct) waits until ct is cancelled and then ends
        /// as cancelled, so default(T) is never returned in practice.
        /// </summary>
        private async Task<T> DelayUntilCancelled<T>(CancellationToken ct)
        {
            await Task.Delay(-1, ct);
            return default(T);
        }
    }
}
