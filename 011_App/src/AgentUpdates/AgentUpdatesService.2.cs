/*
 * Downloads an application update archive, prepares it and hands it to a separate updater process,
 * keeping download and install-attempt state on disk between runs. A download runs as one shared
 * background task guarded by _syncRoot; silent downloads retry every ten minutes until the
 * recorded downloaded version reaches the latest one. Installing goes through
 * ShouldAllowStartUpgradeProcess and then ExecuteUpdater, which unzips the archive, checks the
 * extracted updater's certificate and file version and the free disk space, writes call arguments
 * to JSON and launches the updater. A file watcher resets the recorded version when update.zip is
 * deleted, and session events start auto-downloads and report a finished upgrade.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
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
using VpnStateExtensions;

namespace AgentUpdates
{
    /// <summary>
    /// Registered with the call invoker as the IAgentUpdatesSvc handler, and also listens to VPN
    /// session events.
    /// </summary>
    public class AgentUpdatesService : IAgentUpdatesSvc, SessionEvents.ISessionEventListener
    {
        private readonly VpnController _vpnController;
        private readonly UserProfileProvider _userProfileProvider;
        private readonly EventReporter2 _eventReporter;

        /// <summary>
        /// Built in a field initializer, so GetUpdateZipDirectory creates the folder before
        /// watching starts; the handlers are attached at the end of the constructor.
        /// </summary>
        private readonly FileSystemWatcher _updateFileWatcher =
            new FileSystemWatcher(GetUpdateZipDirectory())
            {
                NotifyFilter = NotifyFilters.FileName |
                               NotifyFilters.Size | NotifyFilters.CreationTime,
                Filter = "update.zip",
                EnableRaisingEvents = true
            };

        /// <summary>
        /// Last percentage broadcast to clients; progress is sent only when it rises, and the value
        /// is reset to 0 when the download task ends.
        /// </summary>
        private int _lastReportedProgress = 0;
        /// <summary>
        /// Guards _downloadTask and _downloadCancellation; ExecuteUpdater and
        /// RemoveUpdaterExecutable take it with a zero timeout and give up rather than wait while
        /// another holder is active.
        /// </summary>
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Non-null only while a download runs; the task's own finally block sets it back to null
        /// under the lock.
        /// </summary>
        private Task<bool> _downloadTask = null;
        /// <summary>
        /// Once cancelled it stays cancelled; only StartDownloadUpdateTask replaces it, so
        /// StartDownloadWithToken callers pass whatever token they hold.
        /// </summary>
        private CancellationTokenSource _downloadCancellation = new CancellationTokenSource();

        private readonly FileStorage<AgentUpdatesState> _stateStorage;

        /// <summary>
        /// Loaded once in the constructor and then changed in place; every change is followed by
        /// _stateStorage.Save.
        /// </summary>
        private readonly AgentUpdatesState _state;

        private IServerCallInvoker _callInvoker;
        /// <summary>
        /// Set by OnUpgradeCompleted and kept until SendUpgradeStatusAsync manages to send the
        /// success event, which then clears it.
        /// </summary>
        private bool? _upgradeSucceeded = null;
        private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public class AgentUpdatesState
        {
            /// <summary>
            /// Set to the configured LatestVersion after a finished download, and to an empty
            /// Version (0.0) when update.zip is deleted.
            /// </summary>
            public Version DownloadedUpdateVersion { get; set; }
            /// <summary>
            /// Version last handed to the updater process; cleared on startup when the running
            /// version matches it.
            /// </summary>
            public Version AttemptedUpdateVersion { get; set; }
            /// <summary>
            /// Number of launches for AttemptedUpdateVersion; reported to clients through
            /// GetFailedUpdatesCount.
            /// </summary>
            public int UpdateAttemptsCount { get; set; }
        }

        static string GetUpdateZipDirectory()
        {
            var rv = DorlaTorProcess.GetAppDataDirectory("Updates");
            if (!Directory.Exists(rv))
            {
                Directory.CreateDirectory(rv);
            }

            return rv;
        }

        static string GetExtractedUpdateDirectory()
        {
            var rv = DorlaTorProcess.GetExtractedUpdateDirectory();
            if (!Directory.Exists(rv))
            {
                Directory.CreateDirectory(rv);
            }

            return rv;
        }

        public static string GetUpdateZipPath()
        {
            return Path.Combine(GetUpdateZipDirectory(), "update.zip");
        }

        /// <summary>
        /// The call handler is registered before the fields are set, so the invoker holds this
        /// instance from the first line on.
        /// </summary>
        public AgentUpdatesService(VpnController vpnController, UserProfileProvider userProfileProvider, 
            IServerCallInvoker callback, EventReporter2 eventReporter)
        {
            _callInvoker = callback;
            _callInvoker.RegisterCallHandler(typeof(IAgentUpdatesSvc), this);

            _vpnController = vpnController;
            _userProfileProvider = userProfileProvider;
            _eventReporter = eventReporter;

            _stateStorage = FileStorage<AgentUpdatesState>.ForDirectory(GetUpdateZipDirectory());
            _state = _stateStorage.Load();

            // A running version equal to the attempted one means the last launched update was
            // installed. Example: attempted 2.1.0 with 2 attempts, process now reports 2.1.0, so
            // the count drops to 0 and the attempt is cleared and saved.
            if (Utils.GetCurrentAppVersion == _state.AttemptedUpdateVersion)
            {
                _state.UpdateAttemptsCount = 0;
                _state.AttemptedUpdateVersion = null;
                _stateStorage.Save(_state);
                Logger.Info(
                    $"Update to {Utils.GetCurrentAppVersion} succeeded, resetting attempt count");
            }

            _updateFileWatcher.Created += OnUpdateFileChanged;
            _updateFileWatcher.Changed += OnUpdateFileChanged;
            _updateFileWatcher.Deleted += OnUpdateFileChanged;
        }

        /// <summary>
        /// Marked async but awaits nothing, so it completes synchronously with the stored count.
        /// </summary>
        public async Task<int> GetFailedUpdatesCount()
        {
            return _state.UpdateAttemptsCount;
        }

        public Task<bool> StartDownloadUpdateTask(bool silent)
        {
            lock (_syncRoot)
            {
                // Without a fresh source, a download started after CancelDownloadUpdateTask would
                // get an already-cancelled token.
                if (_downloadCancellation.IsCancellationRequested)
                {
                    _downloadCancellation = new CancellationTokenSource();
                }
            }

            // The token is read after the lock is released.
            return StartDownloadWithToken(silent, _downloadCancellation.Token);
        }

        /// <summary>
        /// async void: callers cannot await it, and the Task&lt;bool&gt; from
        /// StartDownloadUpdateTask is not observed here.
        /// </summary>
        public async void StartAutoDownload()
        {
            // The download starts only after the VPN settles in the Connected or Disconnected
            // state.
            await VpnStateExtensions2.WaitForAnyOfStates(_vpnController,
                new[] { VPNConnectionState.Connected, VPNConnectionState.Disconnected });

            StartDownloadUpdateTask(true);
        }

        /// <summary>
        /// Checks run in a fixed order: no config gives false, no newer version gives false, an
        /// existing zip for the latest version gives true, a running download is joined, and
        /// otherwise a new download task is created.
        /// </summary>
        public Task<bool> StartDownloadWithToken(bool silent, CancellationToken cancelDownload)
        {
            Logger.Debug("StartDownloadUpdateTaskWithCT() Start");

            Version currentVersion = Utils.GetCurrentAppVersion;

            if (WebApi.AppConfig == null)
            {
                Logger.Debug(
                    "Can't detect latest version, please login first if using CLI");
                return Task.FromResult(false);
            }

            // Parsed outside the lock; a LatestVersion string that Version cannot parse throws to
            // the caller here.
            var latestAvailableVersion = new Version(WebApi.AppConfig.LatestVersion);

            lock (_syncRoot)
            {
                if (!VersionHelper.NeedUpdateTo(currentVersion,
                    latestAvailableVersion))
                {
                    Logger.Debug($"Version {currentVersion} does not require update to {latestAvailableVersion}, skipping");
                    Logger.Debug("StartDownloadUpdateTaskWithCT() Finish");
                    return Task.FromResult(false);
                }

                // The recorded downloaded version stands only if update.zip still exists; if the
                // file is gone, the code logs a warning and falls through to a new download.
                if (!VersionHelper.NeedUpdateTo(_state.DownloadedUpdateVersion, latestAvailableVersion))
                {
                    if (File.Exists(GetUpdateZipPath()))
                    {
                        Logger.Debug($"Version {latestAvailableVersion} is already downloaded, skipping");
                        Logger.Debug("StartDownloadUpdateTaskWithCT() Finish");
                        return Task.FromResult(true);
                    }
                    else
                    {
                        Logger.Warn($"Version {latestAvailableVersion} is marked as already downloaded, but install.msi is missing!");
                    }
                }

                if (_downloadTask != null)
                {
                    Logger.Debug("Already downloading, skipping duplicate task");
                    Logger.Debug("StartDownloadUpdateTaskWithCT() Finish");
                    // Joins the running download but races it against a task that only ends when
                    // this caller's token is cancelled. Unwrap turns that into a Task<bool>, so a
                    // cancelled caller gets a cancelled task while the shared download keeps
                    // going.
                    return Task.WhenAny(_downloadTask, GetCancellationTaskAsync<bool>(cancelDownload)).Unwrap();
                }

                var url = WebApi.AppConfig.GetLinkAutoUpdate();
                // The task returns true when the body finishes. On any exception it deletes the
                // partial update.zip, so File.Exists checks never treat it as complete, and then
                // rethrows.
                _downloadTask = Task.Run(() =>
                    {
                        try
                        {
                            DownloadTaskBody(url, cancelDownload);
                            return true;
                        }
                        catch
                        {
                            DeleteDownloadedInstaller();
                            throw;
                        }
                        finally
                        {
                            // The same lock used for the null check above, so concurrent callers
                            // see either the running task or null.
                            lock (_syncRoot)
                            {
                                _downloadTask = null;
                            }

                            _lastReportedProgress = 0;
                            Logger.Debug($"Current Download Task finished");
                        }
                    });
                // Runs only for silent downloads and never for cancelled tasks. It retries when
                // the download threw, or when the recorded version is still older than the
                // latestAvailableVersion captured for this call.
                _downloadTask.ContinueWith(async t =>
                        {
                            if (silent)
                            {
                                var retry = false;
                                if (t.Exception != null)
                                {
                                    Logger.Warn(t.Exception,
                                        $"Failure when downloading update from address {url}: {t.Exception.InnerException?.Message}, will retry in 10 minutes");
                                    retry = true;
                                }

                                // Example: latest 2.1.0 captured, but the zip vanished before the
                                // state was saved, so DownloadedUpdateVersion stays older and a
                                // retry is scheduled.
                                if (VersionHelper.NeedUpdateTo(_state.DownloadedUpdateVersion, latestAvailableVersion))
                                {
                                    retry = true;
                                }

                                if (retry)
                                {
                                    // A cancelled token makes this delay throw inside the
                                    // continuation, so no retry follows a cancellation; otherwise
                                    // StartDownloadWithToken repeats all of its checks after ten
                                    // minutes.
                                    await Task.Delay(new TimeSpan(0, 10, 0), cancelDownload);
                                    StartDownloadWithToken(true, cancelDownload);
                                }
                            }
                        },
                        TaskContinuationOptions.NotOnCanceled);

                Logger.Debug("StartDownloadUpdateTaskWithCT() Finish");
                return _downloadTask;
            }
        }

        /// <summary>
        /// Failures to delete are logged and swallowed; the returned task is always completed.
        /// </summary>
        public Task DeleteDownloadedInstaller()
        {
            try
            {
                if (File.Exists(GetUpdateZipPath()))
                {
                    File.Delete(GetUpdateZipPath());
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Cannot remove update file " + GetUpdateZipPath());
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs the updater only after the gate in ShouldAllowStartUpgradeProcess has removed any
        /// old extracted updater and found a newer version, the zip and automatic updates enabled.
        /// </summary>
        public Task<bool> PerformAutoUpdateIfRequired()
        {
            if (!ShouldAllowStartUpgradeProcess())
            {
                return Task.FromResult(false);
            }

            return ExecuteUpdater();
        }

        /// <summary>
        /// UPGRADE_STARTED goes to NuBzoFcj1F before the lock is tried, so it is sent even when the
        /// method backs out. The steps are: process check, zip check, extraction, verification,
        /// disk space, launch. Each failure reports UPGRADE_FAILED and returns false.
        /// </summary>
        public virtual Task<bool> ExecuteUpdater()
        {
            _eventReporter.NuBzoFcj1F(ReportingEvent.BuildEvent("Upgrade", "UPGRADE_STARTED"));
            Logger.Info("Starting ExecuteUpdater");
            var lockTaken = false;
            Monitor.TryEnter(_syncRoot, 0, ref lockTaken);

            if (!lockTaken)
            {
                Logger.Info("ExecuteUpdater cannot obtain lock");
                // Returns true without doing anything, so callers cannot tell this case apart from
                // a launched updater.
                return Task.FromResult(true);
            }

            try
            {
                // The UPDATE flow is closed in finally, so every early return inside the try also
                // finishes it.
                BasicLogger.StartFlow("UPDATE");
                if (IsUpdaterAppRunning())
                {
                    Logger.Info(
                        $"Updater process is already running, cancelling ExecuteUpdater");
                    return Task.FromResult(false);
                }

                // Null when no config is loaded; that null then fails the exact version comparison
                // in VerifyUpdate.
                var latestVersion = WebApi.AppConfig?.LatestVersion;
                var zipFile = GetUpdateZipPath();

                UpdaterParams updates = new UpdaterParams()
                {
                    CallType = UpdaterCallType.AutoUpdate, NewVersion = latestVersion,
                    ProductName = DorlaTorProcess.ProductName,
                    ZipFile =  
                        zipFile,
                    InstallationDirectory = DorlaTorProcess.ExeDir,
                };

                if (!File.Exists(zipFile))
                {
                    Logger.Error("Zip file with updates not found");
                    _eventReporter.NuBzoFcj1F(ReportingEvent.BuildEvent("Upgrade", "UPGRADE_FAILED")
                        .WithError("", "Zip file with updates not found"));
                    return Task.FromResult(false);
                }

                string[] files = UnzipUpdate(zipFile);
                // UnzipUpdate returns null on an extraction error and an empty array when the
                // archive holds no file entries; both stop the update.
                if (files == null || files.Length == 0)
                {
                    BasicLogger.Error("UPDATE", 1,
                        "No files found to upgrade after zip extract");
                    _eventReporter.NuBzoFcj1F(ReportingEvent.BuildEvent("Upgrade", "UPGRADE_FAILED")
                        .WithError("", "No files found to upgrade after zip extract"));
                    return Task.FromResult(false);
                }

                // Paths are relative to the extraction folder and use backslashes.
                updates.Files = files;

                if (!VerifyUpdate(latestVersion))
                {
                    BasicLogger.Error("UPDATE", 2,
                        "There are errors during files verification");
                    _eventReporter.NuBzoFcj1F(ReportingEvent.BuildEvent("Upgrade", "UPGRADE_FAILED")
                        .WithError("", "There are errors during files verification"));
                    return Task.FromResult(false);
                }
                
                Logger.Info("Signatures and versions verification passed");

                //Verify disk space
                  if (!UpdaterHelper.IsDiskSpaceEnough(out var availableDiscSpace, out var requiredDiscSpace, files))
                {
                    // UpdaterHelper.IsDiskSpaceEnough sizes the need from the extracted file list
                    // and reports both figures through its out parameters.
                    Logger.Warn($"No disk space available for upgrade. " +
                                      $"Available: {availableDiscSpace} required: {requiredDiscSpace}");
                    _eventReporter.NuBzoFcj1F(ReportingEvent.BuildEvent("Upgrade", "UPGRADE_FAILED")
                        .WithError("", $"No disk space available for upgrade. " +
                                       $"Available: {availableDiscSpace} required: {requiredDiscSpace}"));
                    return Task.FromResult(false);
                }
                
                // Start updater exe
                StartUpdateProcess(updates);
                // StartUpdateProcess throws when the launch fails, so reaching this line means the
                // updater process was started.
                return Task.FromResult(true);
            }
            catch (Exception e)
            {
                // Every unexpected exception, including a failed launch, is reported with its call
                // stack and gives false.
                Logger.Warn(e, "Cannot execute update");
                _eventReporter.NuBzoFcj1F(ReportingEvent.BuildEvent("Upgrade", "UPGRADE_FAILED")
                    .WithErrorAndCallStack(string.Empty, e.Message, e.StackTrace));
                BasicLogger.Error("UPDATE", 3,
                    "Update failed with exception: " + e.Message, e.StackTrace);

                return Task.FromResult(false);
            }
            finally
            {
                // Reached only with the lock held, because the not-taken case returns before the
                // try.
                Monitor.Exit(_syncRoot);
                BasicLogger.FinishFlow("UPDATE");
            }
        }

        /// <summary>
        /// When SendUpgradeStatusAsync cannot send yet, the stored result waits for the next
        /// OnSessionStarted.
        /// </summary>
        public Task OnUpgradeCompleted(bool success)
        {
            _upgradeSucceeded = success;
            SendUpgradeStatusAsync();
            return Task.CompletedTask;
        }

        private bool IsUpdaterAppRunning()
        {
            // GetFileNameWithoutExtension removes only ".exe"; for a product named X it looks for
            // processes named X.Updater.
            return Process.GetProcessesByName(
                    Path.GetFileNameWithoutExtension(DorlaTorProcess.ProductName + ".Updater.exe"))
                .Any();
        }

        /// <summary>
        /// Clears the extraction folder, then extracts each file entry with its relative path kept,
        /// and returns the entry keys. Example: key "bin/a.dll" becomes "bin\a.dll".
        /// </summary>
        private string[] UnzipUpdate(string zipFile)
        {
            BasicLogger.Info("UPDATE", 1, "Unzipping update");

            try
            {
                // GetExtractedUpdateDirectory creates the folder when it is missing, so this
                // delete does not fail on a first run, and the next call in the loop creates it
                // again.
                Directory.Delete(GetExtractedUpdateDirectory(), true);

                var rv = new List<string>();
                using (var archive = ArchiveFactory.Open(zipFile))
                {
                    foreach (var entry in archive.Entries.Where(entry =>
                        !entry.IsDirectory))
                    {
                        entry.WriteToDirectory(GetExtractedUpdateDirectory(),
                            new SharpCompress.Common.ExtractionOptions()
                            {
                                ExtractFullPath = true,
                                Overwrite = true
                            });
                        rv.Add(entry.Key.Replace('/', '\\'));
                    }
                }

                // Drops any key that still ends in a backslash after conversion.
                return rv.Where(file => !file.EndsWith("\\")).ToArray();
            }
            catch (Exception e)
            {
                BasicLogger.Error("UPDATE", 1,
                    "Unexpected error during extracting zip: " + e.Message, e.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Takes IssuedTo from the stored validation records for the service exe and the updater
        /// exe. It checks the extracted updater file's certificate against each, then requires that
        /// file's FileVersion to equal the expected string exactly. Any exception gives false.
        /// </summary>
        private bool VerifyUpdate(string versionExpectedToIntall)
        {
            BasicLogger.Info("UPDATE", 2, "Verifying update");

            try
            {
                // Path of the updater executable inside the extraction folder; both checks below
                // and the version read use this one file.
                var svcPath = GetExtractedUpdateDirectory() + "\\" + DorlaTorProcess.ProductName + ".Updater.exe";

                // Verify service exe
                var svcToValidate = FilesToValidateInitializer.GetFilesToValidate().FirstOrDefault(file => 
                                      file.FileName == DorlaTorProcess.ServiceExePath) ??
                                  throw new Exception("Missing service file validation record");

                var updaterFile = FilesToValidateInitializer.GetFilesToValidate().FirstOrDefault(file =>
                                      file.FileName == DorlaTorProcess.UpdaterExePath) ??
                                  throw new Exception("Missing updater file validation record");

                var fileUpdater = new FileToValidate
                {
                    FileName = svcPath,
                    CertificateHash = null,
                    IssuedTo = updaterFile.IssuedTo
                };

                var fileToValidate = new FileToValidate
                {
                    FileName = svcPath,
                    CertificateHash = null,
                    IssuedTo = svcToValidate.IssuedTo
                };

                // Passes when either IssuedTo is accepted; the second check runs only when the
                // first fails, and the error text joins both messages.
                if (!FileIntegrityValidation.CertificateIsValid(fileUpdater, out var issueToUpdaterText) &&
                    !FileIntegrityValidation.CertificateIsValid(fileToValidate, out var issueToSVCText))
                {
                    BasicLogger.Error("UPDATE", 2,
                        $"Upgrade validation error for file {Path.GetFileName(svcPath)}: {issueToUpdaterText} {issueToSVCText}");
                    return false;
                }

                var version = FileVersionInfo.GetVersionInfo(svcPath).FileVersion;
                if (version != versionExpectedToIntall)
                {
                    BasicLogger.Error("UPDATE", 2,
                        $"Version check error for file {Path.GetFileName(svcPath)}: version {version}, but expected {versionExpectedToIntall}");
                    return false;
                }
            }
            catch (Exception e)
            {
                BasicLogger.Error("UPDATE", 2,
                    "Unexpected error during files verification: " + e.Message, e.StackTrace);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Counts launches per downloaded version. Example: attempted null, downloaded 2.1.0 gives
        /// attempted 2.1.0 and count 1; the next launch of the same version gives 2. The count is
        /// saved before the launch, so it persists even if the updater never starts.
        /// </summary>
        private void StartUpdateProcess(UpdaterParams parameters)
        {
            BasicLogger.Info("UPDATE", 3, "Starting update");

            if (_state.AttemptedUpdateVersion != _state.DownloadedUpdateVersion)
            {
                _state.AttemptedUpdateVersion = _state.DownloadedUpdateVersion;
                _state.UpdateAttemptsCount = 1;
            }
            else
            {
                ++_state.UpdateAttemptsCount;
            }

            _stateStorage.Save(_state);

            Logger.Info(
                $"Attempt {_state.UpdateAttemptsCount} to install update {_state.AttemptedUpdateVersion}");

            Logger.Info("Starting updater process");

            var updaterExePath = Path.Combine(GetExtractedUpdateDirectory(),
                DorlaTorProcess.ProductName + ".Updater.exe");

            var callArgs = JsonConvert.SerializeObject(parameters);
            // The serialized UpdaterParams go into callargs.json next to the extracted updater,
            // and only that file's path is passed on the command line.
            var callArgsFile = Path.Combine(GetExtractedUpdateDirectory(), "callargs.json");

            File.WriteAllText(callArgsFile, callArgs);
            var arguments = new object[] { "/update:" + callArgsFile };

            // A false result from TryExecute becomes an exception, which ExecuteUpdater catches
            // and reports.
            if (!updaterExePath.TryExecute(arguments, out _, null, false, false, null, true, int.MaxValue, 1, false))
                throw new Exception("Cannot start updater process");
        }

        private void SendUpgradeStatusAsync()
        {
            // Sends nothing while DfAzSZdXVf returns null or no success is pending; despite its
            // name, this method runs synchronously.
            if (_eventReporter.DfAzSZdXVf() == null || _upgradeSucceeded != true) return;

            _eventReporter.NuBzoFcj1F(ReportingEvent.BuildEvent("Upgrade", "UPGRADE_SUCCEED"));

            // Cleared only after sending, so a success is reported once.
            _upgradeSucceeded = null;
        }

        // Take action if changed file is update.zip
        private void OnUpdateFileChanged(object sender, FileSystemEventArgs e)
        {
            // The watcher's Filter already limits events to this name; the check repeats it
            // case-insensitively.
            if (!"update.zip".Equals(e.Name, StringComparison.OrdinalIgnoreCase)) return;
            Logger.Trace($"OnUpdateFileChanged {e.Name} {e.ChangeType}");

            // Created and Changed events are only traced; a deletion resets the recorded version
            // to 0.0 and syncs the registry.
            if (e.ChangeType == WatcherChangeTypes.Deleted)
            {
                saveDownloadedUpdateState(new Version());
            }
        }

        /// <summary>
        /// Writes the version to persisted state first, because UpdateDownloadedVersionInRegistry
        /// reads it back from _state.
        /// </summary>
        private void saveDownloadedUpdateState(Version versionDownloaded)
        {
            _state.DownloadedUpdateVersion = versionDownloaded;
            _stateStorage.Save(_state);

            UpdateDownloadedVersionInRegistry();
        }

        private void UpdateDownloadedVersionInRegistry()
        {
            var productKey = "SOFTWARE\\" + DorlaTorProcess.ProductName;
            var vKey = Constants.DownloadedUpdateVersionRegVal;
            var versionDownloaded = _state.DownloadedUpdateVersion;

            // The value is kept only while the zip exists and holds a version newer than the
            // running one; otherwise the registry value is removed, which also covers the 0.0 set
            // after a deletion.
            if (File.Exists(GetUpdateZipPath()) &&
                VersionHelper.NeedUpdateTo(Utils.GetCurrentAppVersion, versionDownloaded))
            {
                RegistryManager.SetValue(productKey, vKey, versionDownloaded);
            }
            else
            {
                RegistryManager.DeleteValue(productKey, vKey);
            }
        }
        
        /// <summary>
        /// The explicit cast reads the bool out of the AutomaticUpdates setting returned by
        /// SJOP9LjZAEO; the download itself waits for the VPN to settle.
        /// </summary>
        void SessionEvents.ISessionEventListener.OnSessionStarting(SessionModels.SessionEventArgs session)
        {
            // User connect to VPN
            if ((bool)_userProfileProvider.SJOP9LjZAEO().AutomaticUpdates)
            {
                StartAutoDownload();
            }
        }

        /// <summary>
        /// Gives a success stored by OnUpgradeCompleted another chance to be sent.
        /// </summary>
        void SessionEvents.ISessionEventListener.OnSessionStarted(SessionModels.SessionEventArgs session)
        {
            // User connected to VPN
            SendUpgradeStatusAsync();
        }

        /// <summary>
        /// Session end needs no action here.
        /// </summary>
        void SessionEvents.ISessionEventListener.OnSessionEnded(SessionModels.SessionEventArgs session)
        {
        }

        /// <summary>
        /// Never completes normally: once the token is cancelled, Task.Delay throws and the task
        /// ends cancelled; with a token that is never cancelled, it never ends.
        /// </summary>
        private async Task<T> GetCancellationTaskAsync<T>(CancellationToken ct)
        {
            await Task.Delay(Timeout.Infinite, ct);
            return default;
        }

        /// <summary>
        /// Starts the download task body.
        /// </summary>
        private void DownloadTaskBody(string url, CancellationToken cancelDownload)
        {
            // Three tries in total with a five-second pause between them. Cancellation is excluded
            // by the filter below, so it propagates at once without a retry.
            int retriesLeft = 3;

            Logger.Debug("DownloadTaskBody() Start");
            while (retriesLeft > 0)
            {
                try
                {
                    Logger.Debug($"Downloading {url} to {GetUpdateZipPath()}, retries left = {retriesLeft}");
                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                    httpWebRequest.Method = "GET";
                    using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                    {
                        long contentLength = httpWebResponse.ContentLength;
                        // FileMode.Create truncates any earlier partial file, so each try starts
                        // from an empty zip.
                        using (FileStream fileStream = new FileStream(GetUpdateZipPath(), FileMode.Create))
                        using (Stream responseStream = httpWebResponse.GetResponseStream())
                        {
                            byte[] buffer = new byte[100000];
                            int bytesRead;
                            long bytesReadSum = 0;
                            while ((bytesRead = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                // Checked after each read and before writing, so at most one
                                // buffer is read past the cancel.
                                cancelDownload.ThrowIfCancellationRequested();
                                fileStream.Write(buffer, 0, bytesRead);
                                bytesReadSum += bytesRead;
                                // Example: 250,000 of 1,000,000 bytes gives 25. When ContentLength
                                // is -1 the result is negative and never beats the last value, so
                                // no progress is sent.
                                var percentage = (short)((bytesReadSum * 100.0) / contentLength);
                                if (percentage > _lastReportedProgress)
                                {
                                    _lastReportedProgress = percentage;
                                    // The callback is addressed by the string "OnDowloadProgress",
                                    // which must match the member name on IAgentUpdatesCallback.
                                    _callInvoker.BroadcastCallback(typeof(IAgentUpdatesCallback), "OnDowloadProgress",
                                        percentage);
                                }
                            }
                        }

                        httpWebResponse.Close();
                    }

                    break;
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    // Example: 3 retries left; the first failure leaves 2 and sleeps, and the
                    // third failure leaves 0 and rethrows to the task, which deletes the file.
                    if (--retriesLeft == 0)
                    {
                        Logger.Error(ex, "Error downloading update");
                        throw;
                    }

                    Thread.Sleep(1000 * 5);  // 5 seconds
                }
            }

            if (!File.Exists(GetUpdateZipPath()))
            {
                Logger.Warn("Weird! Downloaded file " + GetUpdateZipPath() + " is missing!");
            }
            else
            {
                // Reads LatestVersion from the config again at this point rather than reusing the
                // value captured by the caller.
                saveDownloadedUpdateState(new Version(WebApi.AppConfig.LatestVersion));
            }

            Logger.Debug("DownloadTaskBody() Finish");
        }

        /// <summary>
        /// Checks whether updater process should be started or not
        /// </summary>
        /// <returns>true if the updater process may be started; otherwise, false.</returns>
        private bool ShouldAllowStartUpgradeProcess()
        {
            // Tries to remove the updater executable from the extracted update folder. 
            // Returns false if it is still locked (running).
            if (!RemoveUpdaterExecutable()) return false;
            
            // Also returns false when no config is loaded, after the extracted updater has already
            // been removed.
            if (WebApi.AppConfig == null || !VersionHelper.NeedUpdateTo(Utils.GetCurrentAppVersion, new Version(WebApi.AppConfig.LatestVersion)))
            {
                return false;
            }

            if (!File.Exists(GetUpdateZipPath()))
            {
                // A missing zip starts an auto-download when enabled, but still returns false, so
                // the install waits for a later call.
                if ((bool)_userProfileProvider.SJOP9LjZAEO().AutomaticUpdates)
                {
                    StartAutoDownload();
                }

                return false;
            }

            // Unlike the check above, this one tolerates a null profile and treats it as automatic
            // updates off.
            return (bool)(_userProfileProvider.SJOP9LjZAEO()?.AutomaticUpdates ?? (UserProfileSetting<bool>)false);
        }

        /// <summary>
        /// Removes the updater executable from the extracted update folder.
        /// </summary>
        /// <returns>True if updater.exe was succesfully removed, false if it's still running or otherwise locked.</returns>
        private bool RemoveUpdaterExecutable()
        {
            // The file lives in the extraction folder, and it exists only after an earlier
            // ExecuteUpdater run.
            var updaterExePath = Path.Combine(GetExtractedUpdateDirectory(), DorlaTorProcess.ProductName + ".Updater.exe");
            if (!File.Exists(updaterExePath))
            {
                return true;
            }

            var lockTaken = false;
            // Zero wait: if a download start or updater run holds the lock, the removal is skipped
            // and the upgrade gate returns false.
            Monitor.TryEnter(_syncRoot, 0, ref lockTaken);

            if (!lockTaken)
            {
                Logger.Info($"Cannot remove {updaterExePath}, other update activity is running...");
                return false;
            }

            try
            {
                Logger.Info($"Removing {updaterExePath}...");
                // Five delete tries with a one-second sleep after each of the first four failures,
                // about four seconds at most; the fifth failure returns false.
                var attemlReminining = 5;
                while (true)
                {
                    attemlReminining--;
                    try
                    {
                        File.Delete(updaterExePath);
                        Logger.Info($"{updaterExePath} removed");
                        return true;
                    }
                    catch (Exception ex)
                    {
                        if (attemlReminining == 0)
                        {
                            Logger.Warn(ex, "Cannot remove updater executable");
                            return false;
                        }

                        // Other application can lock updater.exe, wait  because muy be it will release
                        Thread.Sleep(1000);
                    }
                }
            }
            finally
            {
                // Reached only with the lock held; every return inside the try, including success,
                // releases it.
                Monitor.Exit(_syncRoot);
            }
        }

        /// <summary>
        /// Cancels under the lock and copies the task reference, then waits outside it. The task's
        /// finally block takes _syncRoot, so waiting inside the lock would deadlock.
        /// </summary>
        public Task CancelDownloadUpdateTask()
        {
            Logger.Debug("CancelDownloadUpdateTask() Start");
            Task downloadUpdateTask = null;
            lock (_syncRoot)
            {
                if (!_downloadCancellation.IsCancellationRequested)
                {
                    _downloadCancellation.Cancel();
                }

                downloadUpdateTask = _downloadTask;
            }

            if (downloadUpdateTask != null)
            {
                try
                {
                    // Blocks the calling thread. Only a cancellation inner exception is swallowed;
                    // any other download failure escapes this method as an AggregateException.
                    downloadUpdateTask.Wait();
                }
                catch (AggregateException e) when (e.InnerException != null &&
                                                   e.InnerException is OperationCanceledException)
                {
                    Logger.Debug("Canceled!!!");
                }
            }

            Logger.Debug("CancelDownloadUpdateTask() Finish");
            return Task.CompletedTask;
        }
    }
}
