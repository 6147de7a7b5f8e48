/*
 * Keeps the installed app current: it downloads update.zip into the app-data Updates directory,
 * verifies its signed contents and hands them to a separate updater process, and it also runs a
 * guarded downgrade path and a fallback path for a content.zip placed beside the executables.
 * PerformAutoUpdateIfRequired tries those paths in order: downgrade, then content.zip, then the
 * downloaded update. Download, install and downgrade code coordinate through one lock,
 * _updateTaskLock. Short bookkeeping takes it with a blocking lock, while install entry points
 * take it with a zero-wait Monitor.TryEnter and back off when it is busy. Version and attempt
 * bookkeeping lives in AgentUpdatesState and is saved to disk after each change, while a file
 * watcher and a registry value keep the "update ready" notification in step with update.zip.
 * Session events start automatic downloads and send pending upgrade and downgrade outcomes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NLog;
using Zenrora.CrossSolution.Logging;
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
using SharpCompress.Common;

namespace AgentUpdates
{
    /// <summary>
    /// Registers itself as the IAgentUpdatesSvc call handler during construction and reacts to
    /// session events through ISessionListener; all members share _state, the two download task
    /// fields and _updateTaskLock.
    /// </summary>
    public class AgentUpdateService : IAgentUpdatesSvc, ISessionListener
    {
        /// <summary>
        /// Loaded once in the constructor and changed in place; every change is followed by
        /// _storage.Save, so the copy in the Updates directory matches memory and survives the
        /// restarts that installs and downgrades cause.
        /// </summary>
        private readonly AgentUpdatesState _state;

        /// <summary>
        /// Persisted record of update and downgrade progress: the update pair counts updater
        /// launches for one downloaded version, and the downgrade pair counts triggers for one
        /// target version.
        /// </summary>
        public class AgentUpdatesState
        {
            /// <summary>
            /// Version recorded as held in update.zip. DoDownload sets it to the config's latest
            /// version, and the empty new Version() (0.0) sentinel marks the zip as deleted or
            /// rejected.
            /// </summary>
            public Version DownloadedUpdateVersion { get; set; }
            /// <summary>
            /// Version the updater was last launched for; the constructor clears it once the app
            /// actually runs that version.
            /// </summary>
            public Version AttemptedUpdateVersion { get; set; }
            /// <summary>
            /// Launches for AttemptedUpdateVersion: it restarts at 1 whenever a different version
            /// is attempted, and GetFailedUpdatesCount exposes it.
            /// </summary>
            public int UpdateAttemptsCount { get; set; }
            /// <summary>
            /// Target of the last downgrade trigger, with DowngradeAttemptsCount below counting
            /// triggers for that same target; IsAutoDowngradeCapped compares both against
            /// MaxDowngradeAttemptsPerTarget.
            /// </summary>
            public Version AttemptedDowngradeVersion { get; set; }
            public int DowngradeAttemptsCount { get; set; }
        }

        /// <summary>
        /// With 3, RecordDowngradeAttempt moves the count to 1, 2 and then 3 for one target. The
        /// fourth trigger for that target finds 3 &gt;= 3 and is refused until the target changes
        /// or is reached.
        /// </summary>
        private const int MaxDowngradeAttemptsPerTarget = 3;

        private readonly IVpnService _vpnService;
        private readonly IUserSettings _userSettingsService;
        private readonly IWebClient _backEndRequest;
        private readonly IFileSystem _fileSystemHelper;
        /// <summary>
        /// Watches only update.zip in the Updates directory, so an outside deletion of the zip
        /// resets the downloaded-version marker.
        /// </summary>
        private readonly FileSystemWatcher _fileSystemWatcher;
        /// <summary>
        /// Highest whole percent already broadcast for the current download. The download task
        /// resets it to 0 when it ends, so the next download reports from the start.
        /// </summary>
        private int _downloadedProgress = 0;
        /// <summary>
        /// Guards the download task fields, both token sources, _downgradeLockHeld and the stored
        /// downgrade result. Install and trigger entry points take it with a zero-wait TryEnter, so
        /// holding it also tells them another update activity is running.
        /// </summary>
        private readonly object _updateTaskLock = new object();
        /// <summary>
        /// Non-null while an update.zip download runs. Later callers join this task instead of
        /// starting a second one, and the task clears the field itself under the lock when it ends.
        /// </summary>
        private Task<bool> _currentDloadTask = null;
        /// <summary>
        /// Background download of the downgrade target package. At most one runs at a time, and it
        /// clears this field under the lock when done.
        /// </summary>
        private Task _currentDowngradeDloadTask = null;
        /// <summary>
        /// True only while a trigger is inside PerformDowngrade. It is set and cleared under
        /// _updateTaskLock, so updates, fallback installs and other downgrade triggers see it and
        /// step aside.
        /// </summary>
        private bool _downgradeLockHeld = false;
        /// <summary>
        /// Shared by every update download started through StartDownloadUpdateTask. It is replaced
        /// once cancelled, because a cancelled source cannot be reset.
        /// </summary>
        private CancellationTokenSource _updateTaskCancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Replaced for every new downgrade download, so a cancel only affects the download that
        /// was current at the time.
        /// </summary>
        private CancellationTokenSource _downgradeDloadCancellationTokenSource = new CancellationTokenSource();
        private readonly FileStorage<AgentUpdatesState> _storage;
        private IServerCallInvoker _serverCallInvoker;
        /// <summary>
        /// Last upgrade outcome passed to OnUpgradeCompleted; null means nothing is pending. Only
        /// true is ever reported, and reporting sets it back to null.
        /// </summary>
        private bool? _upgradeCompleted;

        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private readonly IEventReporter _eventReporter;

        /// <summary>
        /// Loads persisted state, then clears any attempt counter whose target is now running, so a
        /// capped retry history does not carry over to later, unrelated versions.
        /// </summary>
        public AgentUpdateService(IVpnService vpnService, IUserSettings userSettingsService,
            IServerCallInvoker serverCallInvoker, IEventReporter eventReporter, IWebClient backEndRequest,
            IFileSystem fileSystemHelper)
        {
            // FileSystemWatcher throws for a missing directory, and GetUpdateDir creates it first.
            // Handlers are attached only at the end, after _state is loaded, because
            // OnUpdateFileChanged writes to _state.
            _fileSystemWatcher = new FileSystemWatcher(GetUpdateDir)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.CreationTime,
                Filter = "update.zip",
                EnableRaisingEvents = true
            };

            _storage = FileStorage<AgentUpdatesState>.ForDirectory(GetUpdateDir);
            _serverCallInvoker = serverCallInvoker;
            // From here on, incoming IAgentUpdatesSvc calls are routed to this instance.
            _serverCallInvoker.RegisterCallHandler(typeof(IAgentUpdatesSvc), this);
            _vpnService = vpnService;
            _userSettingsService = userSettingsService;
            _eventReporter = eventReporter;
            _backEndRequest = backEndRequest;
            _fileSystemHelper = fileSystemHelper;
            _state = _storage.Load();
            // Version == compares values. A running version equal to the stored
            // AttemptedUpdateVersion clears the counter; any other running version keeps it, so
            // GetFailedUpdatesCount still reports the earlier launches.
            if (Utils.GetCurrentAppVersion == _state.AttemptedUpdateVersion)
            {
                // Restarted with the attempted version means that the uninstall / reinstall has been started
                // In case there is a problem with the last installation, let's try again
                _state.UpdateAttemptsCount = 0;
                _state.AttemptedUpdateVersion = null;
                _storage.Save(_state);
                log.Info($"Update to {Utils.GetCurrentAppVersion} succeeded, resetting attempt count");
            }

            // Reaching the downgrade target resets the downgrade attempt count, so future,
            // unrelated update/downgrade requests start clean.
            var downgradeTarget = _state.AttemptedDowngradeVersion;
            // NeedDowngradeTo returning false for the stored target is taken to mean the target is
            // reached. Both downgrade fields are then cleared and saved.
            if (downgradeTarget != null && !VersionHelper.NeedDowngradeTo(Utils.GetCurrentAppVersion, downgradeTarget))
            {
                _state.DowngradeAttemptsCount = 0;
                _state.AttemptedDowngradeVersion = null;
                _storage.Save(_state);
                log.Info($"Downgrade to {downgradeTarget} reached, resetting attempt count");
            }

            // Created and Changed are subscribed too, but OnUpdateFileChanged acts only on
            // deletions.
            _fileSystemWatcher.Created += OnUpdateFileChanged;
            _fileSystemWatcher.Changed += OnUpdateFileChanged;
            _fileSystemWatcher.Deleted += OnUpdateFileChanged;
        }

        /// <summary>
        /// Extraction directory shared by the update, fallback and downgrade paths, created on
        /// every read. UnzipUpdates deletes it, and the next read of this property creates it
        /// again.
        /// </summary>
        private static string UpdatesExtractedDir
        {
            get
            {
                var directory = DorlaTorProcess.GetExtractedUpdateDirectory();
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                return directory;
            }
        }

        /// <summary>
        /// Fixed location of the downloaded package: DoDownload writes it, ExecuteUpdater and
        /// ShouldApplyAutoUpdateImmediately look for it, and the watcher filter matches its file
        /// name.
        /// </summary>
        public static string GetUpdateZipPath => Path.Combine(GetUpdateDir, "update.zip");

        /// <returns>Absolute path to updates directory</returns>
        private static string GetUpdateDir
        {
            // Created on first use, so the watcher, FileStorage and the download all find the
            // directory already present.
            get
            {
                var directory = DorlaTorProcess.GetAppDataDirectory("Updates");
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                return directory;
            }
        }

        /// <summary>
        /// Gets the installer payload bundled next to the executables.
        /// </summary>
        private static string GetFallbackUpdateFile => Path.Combine(DorlaTorProcess.ExeDir, "content.zip");

        /// <summary>
        /// Returns the launches recorded for AttemptedUpdateVersion. A nonzero value means the
        /// updater was started for that version but the app has not yet come up running it.
        /// </summary>
        public async Task<int> GetFailedUpdatesCount()
        {
            return _state.UpdateAttemptsCount;
        }

        /// <summary>
        /// The returned task follows DownloadUpdateAsync: true when update.zip is ready, false when
        /// no update applies, and faulted once every download retry has failed.
        /// </summary>
        public Task<bool> StartDownloadUpdateTask(bool silent)
        {
            lock (_updateTaskLock)
            {
                // Replaced after CancelDownloadUpdateTask; otherwise a new download would start
                // with a token that is already cancelled.
                if (_updateTaskCancellationTokenSource.IsCancellationRequested)
                    _updateTaskCancellationTokenSource = new CancellationTokenSource();
            }

            return DownloadUpdateAsync(silent, _updateTaskCancellationTokenSource.Token);
        }

        /// <summary>
        /// Fire-and-forget: as an async void method it cannot be awaited, and the download's result
        /// is discarded.
        /// </summary>
        public async void StartAutoUpdate()
        {
            // Wait until the VPN connection is settled before downloading
            await Connection.VpnStateWaiter.WaitForStateAsync(_vpnService,
                new[] { VPNConnectionState.Connected, VPNConnectionState.Disconnected });
            // Silent mode makes the download's continuation schedule another try ten minutes after
            // a failure.
            _ = StartDownloadUpdateTask(true);
        }

        /// <summary>
        /// Either returns a finished result, joins the running download or starts a new one. The
        /// version checks and the start happen under _updateTaskLock, so two callers can never both
        /// start a download.
        /// </summary>
        public Task<bool> DownloadUpdateAsync(bool silent, CancellationToken cancelDownload)
        {
            log.Trace($"StartDownloadUpdateTaskWithCT() Start");

            Version appVersion = Utils.GetCurrentAppVersion;
            // Without the server config the latest version is unknown, so nothing is downloaded.
            if (WebApi.AppConfig == null)
            {
                log.Trace("Can't detect latest version, please login first if using CLI");
                return Task.FromResult(false);
            }

            // The Version constructor throws on a null or malformed LatestVersion. That happens
            // before any task exists, so the exception reaches the caller synchronously.
            Version latestAvailableVersion = new Version(WebApi.AppConfig.LatestVersion);

            lock (_updateTaskLock)
            {
                if (!VersionHelper.NeedUpdateTo(appVersion, latestAvailableVersion))
                {
                    log.Trace($"Version {appVersion} does not require update to {latestAvailableVersion}, skipping");
                    log.Trace($"StartDownloadUpdateTaskWithCT() Finish");
                    return Task.FromResult(false);
                }

                // An earlier download of this version counts only while update.zip is still on
                // disk. If the zip is gone, the code falls through and downloads it again.
                if (!VersionHelper.NeedUpdateTo(_state.DownloadedUpdateVersion, latestAvailableVersion))
                {
                    if (_fileSystemHelper.FileExistsInPath(GetUpdateZipPath))
                    {
                        log.Trace($"Version {latestAvailableVersion} is already downloaded, skipping");
                        log.Trace($"StartDownloadUpdateTaskWithCT() Finish");
                        return Task.FromResult(true);
                    }

                    log.Warn(
                        $"Version {latestAvailableVersion} is marked as already downloaded, but install.msi is missing!");
                }

                // A joining caller gets the running download's result, or a canceled task if its
                // own token fires first. Wait<T> never completes normally, so Unwrap yields one or
                // the other.
                if (_currentDloadTask != null)
                {
                    log.Trace("Already downloading, skipping duplicate task");
                    log.Trace($"StartDownloadUpdateTaskWithCT() Finish");
                    return Task.WhenAny(_currentDloadTask, Wait<bool>(cancelDownload)).Unwrap();
                }

                string url = WebApi.AppConfig.GetLinkAutoUpdate();
                // The lock is still held while the task is created and assigned. The task's
                // finally needs the same lock, so its reset to null cannot run before this
                // assignment, even if the download ends at once.
                _currentDloadTask = Task.Run(() =>
                {
                    try
                    {
                        DoDownload(url, cancelDownload);
                        return true;
                    }
                    catch
                    {
                        // Any failure, cancellation included, removes the partial update.zip
                        // before the exception goes back to the task.
                        DeleteDownloadedInstaller();
                        throw;
                    }
                    finally
                    {
                        lock (_updateTaskLock)
                        {
                            _currentDloadTask = null;
                        }

                        // Reset so the next download broadcasts its progress from the first
                        // percent again.
                        _downloadedProgress = 0;

                        log.Trace("Current Download Task finished");
                    }
                });
                // Retry scheduling for silent downloads only; interactive calls return at once.
                // The continuation is skipped when the download task ends canceled, and the task
                // it returns is never observed.
                _currentDloadTask.ContinueWith(async t =>
                {
                    if (!silent)
                    {
                        return;
                    }

                    var retry = false;
                    if (t.Exception != null)
                    {
                        log.Warn(t.Exception,
                            $"Failure when downloading update from address {url}: {t.Exception.InnerException?.Message}, will retry in 10 minutes");
                        retry = true;
                    }

                    // The downloaded package is still older than the latest available version
                    if (VersionHelper.NeedUpdateTo(_state.DownloadedUpdateVersion, latestAvailableVersion))
                    {
                        // This happens, for example, when DoDownload finds update.zip missing
                        // after the transfer and leaves the recorded version unchanged.
                        retry = true;
                    }

                    if (!retry)
                    {
                        return;
                    }

                    // Try to download update again after 10 minutes
                    await Task.Delay(TimeSpan.FromMinutes(10), cancelDownload);
                    // The recursive call repeats every check, so retrying stops by itself once the
                    // latest version is recorded. A cancelled token makes the ten-minute delay
                    // throw first, which ends the chain.
                    _ = DownloadUpdateAsync(true, cancelDownload);
                }, TaskContinuationOptions.NotOnCanceled);
                log.Trace($"StartDownloadUpdateTaskWithCT() Finish");
                return _currentDloadTask;
            }
        }

        /// <summary>
        /// Completes only by cancellation: Task.Delay with Timeout.Infinite throws when the token
        /// fires, which makes this task canceled, and the default return is never reached.
        /// </summary>
        private async Task<T> Wait<T>(CancellationToken cancellationToken)
        {
            await Task.Delay(Timeout.Infinite, cancellationToken);
            return default;
        }

        /// <summary>
        /// Removes update.zip if present and logs errors instead of throwing. The deletion also
        /// raises the watcher's Deleted event, whose handler resets DownloadedUpdateVersion to the
        /// 0.0 sentinel.
        /// </summary>
        public Task DeleteDownloadedInstaller()
        {
            try
            {
                if (_fileSystemHelper.FileExistsInPath(GetUpdateZipPath))
                {
                    _fileSystemHelper.DeleteFile(GetUpdateZipPath);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "Cannot remove update file " + GetUpdateZipPath);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Starts at most one install path per call, in priority order. True means a path was
        /// started, or that ExecuteUpdater found the lock busy; false means nothing ran.
        /// </summary>
        public async Task<bool> PerformAutoUpdateIfRequired()
        {
            if (await PerformAutoDowngradeIfRequired())
            {
                return true;
            }

            if (ShouldApplyFallbackUpdate())
            {
                return await ExecuteContentZipUpdate();
            }

            if (ShouldApplyAutoUpdateImmediately())
            {
                return await ExecuteUpdater();
            }

            return false;
        }

        /// <summary>
        /// Automatic downgrade trigger. If the WebAPI reports a latest version older than this build
        /// and automatic updates are enabled, triggers the downgrade.
        /// </summary>
        public virtual Task<bool> PerformAutoDowngradeIfRequired()
        {
            return DowngradeInternalAsync(userRequested: false);
        }

        /// <summary>
        /// Manual downgrade trigger, shared with the automatic path so both follow the same flow,
        /// verification and caps.
        /// </summary>
        public virtual Task<bool> StartManualDowngrade()
        {
            // Unlike the automatic trigger, it ignores the AutomaticUpdates setting and may
            // download the target package itself before triggering.
            return DowngradeInternalAsync(userRequested: true);
        }

        /// <summary>
        /// Common downgrade flow: obtain the target package (downloading it in the background for a
        /// manual request), then run the trigger.
        /// </summary>
        private async Task<bool> DowngradeInternalAsync(bool userRequested)
        {
            // Both triggers need the server's latest version, because that version is the
            // downgrade target.
            if (WebApi.AppConfig == null)
            {
                return false;
            }

            // TryParse means a malformed version is logged and refused rather than thrown.
            if (!Version.TryParse(WebApi.AppConfig.LatestVersion, out var target))
            {
                log.Warn($"Downgrade: cannot parse latest version '{WebApi.AppConfig.LatestVersion}'");
                return false;
            }

            var current = Utils.GetCurrentAppVersion;
            // Manual requests only need VersionHelper.CanDowngradeTo; automatic ones also need
            // AutomaticUpdates through IsAutoDowngradeAllowed.
            var allowed = userRequested
                ? VersionHelper.CanDowngradeTo(current, target)
                : IsAutoDowngradeAllowed(current, target);
            if (!allowed)
            {
                return false;
            }

            var stagedZip = DowngradeConstants.GetStagedContentZipPath(DorlaTorProcess.ProductName);

            // Manual trigger: bring the target package via the regular update link if auto didn't already
            if (userRequested && !_fileSystemHelper.FileExistsInPath(stagedZip))
            {
                // Only a manual request without a staged package downloads it here and waits. An
                // automatic request with no package reaches TriggerResolvedDowngradeLocked, which
                // starts the download and returns false until a later call finds the package
                // staged.
                return await PrepareManualTargetPackageAndDowngradeAsync(target, stagedZip);
            }

            // Every trigger ends here, so the cap, the process checks and the claim all run once,
            // under the lock.
            return await TriggerResolvedDowngradeLocked(target, stagedZip, userRequested);
        }

        /// <summary>
        /// Resolves the manual target package (awaiting the download the automatic path started first,
        /// if any) and then triggers, so the manual request reports the actual outcome.
        /// </summary>
        private async Task<bool> PrepareManualTargetPackageAndDowngradeAsync(Version target, string stagedZip)
        {
            // The task is captured under the lock, because the task sets the field to null itself
            // when it ends.
            Task existingDownload;
            lock (_updateTaskLock)
            {
                if (_downgradeLockHeld)
                {
                    // Another trigger already claimed the downgrade
                    log.Info("Downgrade: already claimed by another trigger, reporting the manual request as started");
                    return true;
                }

                // Refusing before the download avoids fetching a package that
                // TriggerResolvedDowngradeLocked would refuse anyway.
                if (IsAutoDowngradeCapped(target) || IsUpdaterProcessRunning() || IsInstallerRunning())
                {
                    log.Info("Downgrade: manual request refused before download (capped or another install active)");
                    return false;
                }

                // Start (or join) the very same background download the automatic path uses
                PrepareDowngradeTargetPackage(target);
                // Null here means PrepareDowngradeTargetPackage declined to start, as it does for
                // a non-https link, so the manual request reports false.
                existingDownload = _currentDowngradeDloadTask;
            }

            if (existingDownload == null)
            {
                return false;
            }

            // Download errors other than cancellation are caught inside the task, so this await
            // normally completes and only the staged zip's presence tells success. A cancellation
            // comes out of this await as an OperationCanceledException.
            await existingDownload;

            if (!_fileSystemHelper.FileExistsInPath(stagedZip))
            {
                log.Error("Downgrade: target package download failed; manual downgrade not started");
                return false;
            }

            // Re-check and trigger under the updater lock: the automatic trigger may have
            // fired while the manual download was in flight
            return await TriggerResolvedDowngradeLocked(target, stagedZip, true);
        }

        /// <summary>
        /// Re-checks every condition under the updater lock and runs the single downgrade trigger
        /// (claiming the process first so periodic ticks and parallel triggers cannot each start one).
        /// </summary>
        private async Task<bool> TriggerResolvedDowngradeLocked(Version target, string stagedZip, bool userRequested)
        {
            // Zero-wait attempt: a busy lock means another update activity is working, and this
            // trigger gives up instead of queueing behind it.
            var lockAcquired = false;
            Monitor.TryEnter(_updateTaskLock, 0, ref lockAcquired);
            if (!lockAcquired)
            {
                log.Info("Downgrade: cannot obtain lock, another update activity is running");
                return false;
            }

            try
            {
                // Already claimed: a manual caller is told the downgrade is under way (true),
                // while an automatic call reports that it started nothing (false).
                if (_downgradeLockHeld)
                {
                    return userRequested;
                }

                if (IsAutoDowngradeCapped(target))
                {
                    return false;
                }

                if (IsUpdaterProcessRunning())
                {
                    log.Info("Downgrade: updater process already running, skipping");
                    return false;
                }

                if (IsInstallerRunning())
                {
                    log.Info("Downgrade: an install is already running (install lock held), skipping");
                    return false;
                }

                // Last check under the lock, made right before the claim, so the claim is never
                // taken for a missing package.
                if (!_fileSystemHelper.FileExistsInPath(stagedZip))
                {
                    // Check raced with a parallel download; keep trying in the background
                    PrepareDowngradeTargetPackage(target);
                    return false;
                }

                // Claim and count happen together under the lock. The counter is saved before
                // PerformDowngrade starts, so a crash or restart during the downgrade still counts
                // against the cap.
                _downgradeLockHeld = true;
                RecordDowngradeAttempt(target);
            }
            finally
            {
                // Released before the long work: a Monitor cannot be held across an await, and
                // _downgradeLockHeld keeps the other paths out in the meantime.
                Monitor.Exit(_updateTaskLock);
            }

            // Verification, backup and launch run on a thread-pool thread, and PerformDowngrade
            // clears the claim in its finally.
            return await Task.Run(() => PerformDowngrade(stagedZip, target));
        }

        /// <summary>
        /// Verifies the staged package, backs up the configuration, stages the resume binaries and
        /// launches the detached uninstall. Any failure is reported and the staged files are removed.
        /// </summary>
        private bool PerformDowngrade(string stagedZip, Version target)
        {
            // Order matters: nothing touches the configuration or the installation until the
            // package is verified, and the uninstall starts only after the backup and the resume
            // binaries are in place. Each failure reports its reason (verification, backup,
            // install) and removes the staged files, so the next trigger downloads afresh.
            try
            {
                EnsureDowngradeWorkingDirectory();
                if (!VerifyDowngradePackage(stagedZip, target))
                {
                    log.Error("Downgrade: staged package failed verification; staying on the current version");
                    ReportDowngradeFailed("verification");
                    CleanUpDowngradeStaging();
                    return false;
                }

                if (!BackupConfigForDowngrade(target))
                {
                    ReportDowngradeFailed("backup");
                    CleanUpDowngradeStaging();
                    return false;
                }

                if (!StageResumeBinaries())
                {
                    ReportDowngradeFailed("install");
                    CleanUpDowngradeStaging();
                    return false;
                }

                // If the uninstall process cannot be started this throws, and the catch below
                // reports and cleans up.
                LaunchDowngradeUninstall();
                return true;
            }
            catch (Exception exception)
            {
                log.Error(exception, "Downgrade: unexpected failure during trigger");
                // The unexpected-failure path sends the same STARTED/FAILED pair as
                // ReportDowngradeFailed, adding the exception's message and stack.
                _ = _eventReporter.ReportEvent(ReportingEvent.BuildEvent("Downgrade", "DOWNGRADE_STARTED"));
                _ = _eventReporter.ReportEvent(
                    ReportingEvent.BuildEvent("Downgrade", "DOWNGRADE_FAILED")
                        .WithErrorAndCallStack(string.Empty, exception.Message, exception.StackTrace));
                lock (_updateTaskLock)
                {
                    // Deleted under the lock because ReportDowngradeResultIfAvailable reads and
                    // deletes under it too, so no stale result is reported at the next session
                    // start.
                    DowngradeResult.Delete(DorlaTorProcess.ProductName);
                }

                CleanUpDowngradeStaging();
                return false;
            }
            finally
            {
                lock (_updateTaskLock)
                {
                    // Cleared on every exit, success included, so the flag covers only the trigger
                    // itself.
                    _downgradeLockHeld = false;
                }
            }
        }

        /// <summary>
        /// Hard cap for the downgrade path: never trigger the same target more than the retry budget
        /// allows (a different target resets the counter via RecordDowngradeAttempt).
        /// </summary>
        private bool IsAutoDowngradeCapped(Version target)
        {
            // Version == compares values, so a target parsed afresh from the config still matches
            // the stored one. Only that same target is capped; a different target passes, and
            // RecordDowngradeAttempt restarts its count.
            if (_state.AttemptedDowngradeVersion == target && _state.DowngradeAttemptsCount >= MaxDowngradeAttemptsPerTarget)
            {
                log.Warn($"Downgrade to {target} exceeded {MaxDowngradeAttemptsPerTarget} attempts; not retrying");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Called under _updateTaskLock in TriggerResolvedDowngradeLocked. Example: three triggers
        /// for target 4.0 give counts 1, 2 and 3, and a trigger for 3.9 then sets the count to 1,
        /// dropping 4.0's history.
        /// </summary>
        private void RecordDowngradeAttempt(Version target)
        {
            if (_state.AttemptedDowngradeVersion != target)
            {
                _state.AttemptedDowngradeVersion = target;
                _state.DowngradeAttemptsCount = 1;
            }
            else
            {
                _state.DowngradeAttemptsCount++;
            }

            _storage.Save(_state);
            log.Info($"Downgrade attempt {_state.DowngradeAttemptsCount} to {target}");
        }

        /// <summary>
        /// Starts a single background download of the target package into the staged content.zip
        /// location, so the regular update package stays untouched. Failures are logged, never thrown.
        /// </summary>
        private void PrepareDowngradeTargetPackage(Version target)
        {
            // Both callers hold _updateTaskLock, which makes this check-then-start atomic; a call
            // made while the task runs just returns.
            if (_currentDowngradeDloadTask != null)
            {
                log.Trace("Downgrade: target download already in progress");
                return;
            }

            var url = WebApi.AppConfig.GetLinkAutoUpdate();
            if (!IsManagedUpdateUrl(url))
            {
                // The target package is installed as a privileged product installer, so it must only
                // ever come from a TLS-protected link; never fall back to a clear-text payload.
                log.Error("Downgrade: refusing to download the target package over a non-https URL");
                return;
            }

            var stagedZip = DowngradeConstants.GetStagedContentZipPath(DorlaTorProcess.ProductName);

            // The old source is disposed before replacement, and CancelDownloadUpdateTask always
            // cancels whichever source is current.
            _downgradeDloadCancellationTokenSource?.Dispose();
            _downgradeDloadCancellationTokenSource = new CancellationTokenSource();
            var token = _downgradeDloadCancellationTokenSource.Token;
            log.Info($"Downgrade: starting background download of target {target}");
            // The caller still holds the lock, so the task's finally cannot clear the field before
            // it is assigned here.
            _currentDowngradeDloadTask = Task.Run(() =>
            {
                try
                {
                    DowngradeConstants.EnsureWorkingDirectory(DorlaTorProcess.ProductName);
                    DownloadDowngradeTargetPackage(url, stagedZip, token);
                }
                catch (Exception exception) when (!(exception is OperationCanceledException))
                {
                    // Errors other than cancellation are logged and the staged zip is removed, so
                    // the task still completes. A cancellation passes the filter and ends the task
                    // in error.
                    log.Error(exception, "Downgrade: target package download failed");
                    DeleteDowngradeTargetPackage(stagedZip);
                }
                finally
                {
                    lock (_updateTaskLock)
                    {
                        _currentDowngradeDloadTask = null;
                    }
                }
            });
        }

        /// <summary>
        /// Accepts only absolute https links; null, relative or other-scheme strings give false.
        /// </summary>
        private static bool IsManagedUpdateUrl(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
                uri.Scheme == Uri.UriSchemeHttps;
        }

        /// <summary>
        /// Downloads the target package archive (retrying) and only publishes the staged content.zip
        /// once the download is complete, so a partial file is never treated as a usable package.
        /// </summary>
        private void DownloadDowngradeTargetPackage(string url, string stagedZip, CancellationToken token)
        {
            // The download archive is replaced in one step, never appended, so a partial one is never published
            var downloadFile = stagedZip + ".download";
            // The body goes into the .download file, which is moved over the staged zip only after
            // the last read. The finally deletes any leftover temporary file; after a successful
            // move that file no longer exists.
            try
            {
                // Three attempts in total: the first two failures are followed by a 5-second
                // pause, and the third is rethrown.
                var retry = 3;
                while (retry > 0)
                {
                    try
                    {
                        var request = _backEndRequest.NewRequest(url);
                        _backEndRequest.SetMethod(request, "GET");
                        // Cancelling the token aborts the request in flight, so a blocked
                        // GetResponse or Read fails quickly and the catch turns that failure into
                        // cancellation.
                        using (token.Register(request.Abort))
                        using (var response = _backEndRequest.GetResponse(request))
                        {
                            // Never accept a response that drifted onto a clear-text link
                            if (response.ResponseUri != null && response.ResponseUri.Scheme != Uri.UriSchemeHttps)
                            {
                                throw new InvalidOperationException("Downgrade: refusing a target package served over a non-https URL after redirect");
                            }

                            // FileMode.Create truncates, so each attempt rewrites the temporary
                            // file from zero.
                            using (var fileStream = new FileStream(downloadFile, FileMode.Create))
                            using (var responseStream = response.GetResponseStream())
                            {
                                if (responseStream == null)
                                {
                                    throw new InvalidOperationException("Downgrade: empty response stream for the target package");
                                }

                                var buffer = new byte[100000];
                                int bytesRead;
                                while ((bytesRead = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    // Cancellation is checked between reads of up to 100000 bytes.
                                    token.ThrowIfCancellationRequested();
                                    fileStream.Write(buffer, 0, bytesRead);
                                }
                            }
                        }

                        // Publish the now complete archive as the staged one
                        File.Move(downloadFile, stagedZip, true);
                        return;
                    }
                    catch (Exception exception) when (!(exception is OperationCanceledException))
                    {
                        // After an abort the request fails with an ordinary exception. Rethrowing
                        // it as cancellation here stops the retries.
                        token.ThrowIfCancellationRequested();
                        retry--;
                        if (retry == 0)
                        {
                            log.Error(exception, "Downgrade: error downloading the target package");
                            throw;
                        }

                        // WaitOne returns true when the token fires during the 5-second pause, so
                        // cancellation ends the retries at once instead of waiting the pause out.
                        if (token.WaitHandle.WaitOne(5000))
                        {
                            throw new OperationCanceledException(token);
                        }
                    }
                }
            }
            finally
            {
                DeleteDowngradeTargetPackage(downloadFile);
            }
        }

        /// <summary>
        /// Extracts the staged package and verifies its trust, publisher and version before it is
        /// allowed to touch the install.
        /// </summary>
        private bool VerifyDowngradePackage(string stagedZip, Version target)
        {
            // Checks run in this order: extraction, trust of every .exe and .dll, the extracted
            // updater's trust and publisher, its file version against target, then the trust and
            // publisher of the new ProductInstaller.exe.
            log.Info("Downgrade: verifying the staged target package (trust, publisher and version check)");
            // UnzipUpdates clears the shared extraction directory first, so the checks below see
            // only this package's content.
            var files = UnzipUpdates(stagedZip);
            if (files == null || files.Length == 0)
            {
                log.Error("Downgrade: no files extracted from the staged package");
                return false;
            }

            try
            {
                if (!HasTrustedPackagePayload())
                {
                    return false;
                }

                var updaterSource = DorlaTorProcess.GetExtractedUpdaterExePath();
                // The extracted updater may carry the publisher recorded either for the installed
                // updater or for the service.
                if (!VerifyStagedExecutable(updaterSource, DorlaTorProcess.UpdaterExePath, DorlaTorProcess.ServiceExePath))
                {
                    return false;
                }

                var fileVersionInfo = FileVersionInfo.GetVersionInfo(updaterSource);
                // The file version must parse, and after VersionHelper.AtPrecisionOf brings it to
                // the target's precision it must equal target; any other version stops the
                // downgrade.
                if (!Version.TryParse(fileVersionInfo.FileVersion, out var extractedVersion) ||
                    VersionHelper.AtPrecisionOf(extractedVersion, target) != target)
                {
                    log.Error($"Downgrade: version check failed for '{updaterSource}': " +
                              $"found '{fileVersionInfo.FileVersion}', expected {target}");
                    return false;
                }

                // ProductInstaller.exe is looked up at the root of the extraction directory and
                // must match the publisher recorded for the installed product installer.
                var newInstallerSource = Path.Combine(UpdatesExtractedDir, "ProductInstaller.exe");
                if (!VerifyStagedExecutable(newInstallerSource, DorlaTorProcess.ProductInstallerExePath))
                {
                    return false;
                }

                log.Info($"Downgrade: target package verified for {target}");
                return true;
            }
            catch (Exception exception)
            {
                log.Error(exception, "Downgrade: unexpected error verifying the target package");
                return false;
            }
        }

        /// <summary>
        /// Requires every executable/DLL of the extracted package to pass Authenticode trust
        /// validation, and at least one of them to be present.
        /// </summary>
        private static bool HasTrustedPackagePayload()
        {
            // Used by the downgrade and content.zip paths. Example: 12 trusted .exe/.dll files
            // plus 3 other files give true; a single untrusted binary gives false; a package
            // holding no binaries gives false, because none was verified.
            var workingDir = UpdatesExtractedDir;
            int verifiedPayloads = 0, otherFiles = 0;
            bool trustFailure = false;

            // The loop does not stop at the first failure, so every untrusted binary gets logged.
            foreach (var file in Directory.EnumerateFiles(workingDir, "*", SearchOption.AllDirectories))
            {
                var extension = Path.GetExtension(file);
                // Extensions are compared without regard to case, so .EXE and .Dll count as
                // binaries.
                if (!extension.Equals(".exe", StringComparison.OrdinalIgnoreCase) &&
                    !extension.Equals(".dll", StringComparison.OrdinalIgnoreCase))
                {
                    otherFiles++;
                    continue;
                }

                if (FileIntegrityValidation.IsTrusted(file))
                {
                    verifiedPayloads++;
                }
                else
                {
                    log.Error($"Downgrade: '{file}' failed Authenticode trust validation");
                    trustFailure = true;
                }
            }

            log.Info($"Downgrade: {verifiedPayloads} trusted PE binary/binaries (.exe/.dll) in the target package, {otherFiles} file(s) outside that filter");
            return verifiedPayloads > 0 && !trustFailure;
        }

        /// <summary>
        /// Existence is checked first, so a missing file is logged as missing rather than as a
        /// signature error.
        /// </summary>
        private bool VerifyStagedExecutable(string extractedPath, params string[] manifestPaths)
        {
            if (!_fileSystemHelper.FileExistsInPath(extractedPath))
            {
                log.Error($"Downgrade: target package missing '{extractedPath}'");
                return false;
            }

            return FileManifestSignaturesAreValid(extractedPath, manifestPaths);
        }

        /// <summary>
        /// A binary that is launched as a privileged process must be trusted on its own and signed by
        /// the publisher recorded for one of the given manifest paths.
        /// </summary>
        private static bool FileManifestSignaturesAreValid(string filePath, params string[] manifestPaths)
        {
            // Two gates: the file must be trusted on its own, and its certificate must be valid
            // for the IssuedTo of one listed manifest record, with CertificateHash left null.
            if (!FileIntegrityValidation.IsTrusted(filePath))
            {
                log.Error($"Downgrade: '{filePath}' failed Authenticode trust validation");
                return false;
            }

            var files = FilesToValidateInitializer.GetFilesToValidate();
            var errors = string.Empty;
            // Manifest paths are tried in order, and the first matching publisher wins. A missing
            // record for a path reached before any match fails the check, even if a later path
            // would have matched.
            foreach (var manifestPath in manifestPaths)
            {
                var record = files.FirstOrDefault(file => file.FileName == manifestPath);
                if (record == null)
                {
                    log.Error($"Downgrade: missing file validation record for '{manifestPath}'; refusing to verify");
                    return false;
                }

                var fileToValidate = new FileToValidate
                {
                    FileName = filePath,
                    CertificateHash = null,
                    IssuedTo = record.IssuedTo
                };

                if (FileIntegrityValidation.CertificateIsValid(fileToValidate, out var responseMessage))
                {
                    log.Info($"Downgrade: '{filePath}' matched publisher '{record.IssuedTo}'");
                    return true;
                }

                // Keep trying the next allowed manifest entry
                errors += " [expected " + record.IssuedTo + "] " + responseMessage;
            }

            // Reached only when no listed publisher matched; the log lists each expected publisher
            // with its failure message.
            log.Error($"Downgrade: signature check failed for '{filePath}':" + errors);
            return false;
        }

        /// <summary>
        /// Runs the installed updater with /backupconfig:&lt;export path&gt; and
        /// TARGETVERSION=&lt;target&gt;. If that fails, the exit code and error output are logged
        /// and the downgrade stops before anything is uninstalled.
        /// </summary>
        private bool BackupConfigForDowngrade(Version target)
        {
            var exportPath = DowngradeConstants.GetExportPath(DorlaTorProcess.ProductName);
            log.Info("Downgrade: backing up config");
            var arguments = new object[] { "/backupconfig:" + exportPath, $"TARGETVERSION={target}" };
            ProcessExecutionDetails execDetails = default;
            if (!ProcessExtensions.TryExecute(DorlaTorProcess.UpdaterExePath, arguments, ref execDetails,
                    null, false, true, null, true, 120000, 1, false))
            {
                log.Error($"Downgrade: config backup failed (exit {execDetails.ExitCode}): {execDetails.Error}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies the target updater and resume installer into the downgrade working directory and
        /// verifies their signatures there.
        /// </summary>
        private bool StageResumeBinaries()
        {
            // The copies in the working directory are verified, not the extracted originals, so
            // the check covers the exact files that will run.
            var productName = DorlaTorProcess.ProductName;
            try
            {
                var workingDirectory = DowngradeConstants.GetWorkingDirectory(productName);
                log.Info("Downgrade: staging the target updater and resume installer to " + workingDirectory);
                // Each pair holds a destination path and the manifest paths whose publishers are
                // accepted for it: updater or service publisher for the updater, the product
                // installer's publisher for the resume installer.
                var resumeBinaries = new (string StagedPath, string[] ManifestPaths)[]
                {
                    (DowngradeConstants.GetStagedUpdaterPath(productName),
                        new[] { DorlaTorProcess.UpdaterExePath, DorlaTorProcess.ServiceExePath }),
                    (DowngradeConstants.GetStagedResumeInstallerPath(productName),
                        new[] { DorlaTorProcess.ProductInstallerExePath })
                };

                foreach (var (stagedPath, manifestPaths) in resumeBinaries)
                {
                    var fileName = Path.GetFileName(stagedPath);
                    // The source is found by the destination's file name at the root of the
                    // extraction directory.
                    var sourcePath = Path.Combine(UpdatesExtractedDir, fileName);
                    if (!_fileSystemHelper.FileExistsInPath(sourcePath))
                    {
                        log.Error("Downgrade: target package is missing resume binary '" + fileName + "'");
                        return false;
                    }

                    // Overwrite is true, so copies left by an earlier attempt are replaced.
                    _fileSystemHelper.CopyFile(sourcePath, stagedPath, true);
                    if (!FileManifestSignaturesAreValid(stagedPath, manifestPaths))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception exception)
            {
                log.Error(exception, "Downgrade: failed to stage the resume binaries into the working directory");
                return false;
            }
        }

        /// <summary>
        /// PerformDowngrade calls this before verification, so the working directory exists before
        /// anything is staged there.
        /// </summary>
        protected virtual void EnsureDowngradeWorkingDirectory()
        {
            DowngradeConstants.EnsureWorkingDirectory(DorlaTorProcess.ProductName);
        }

        /// <summary>
        /// Starts the installed updater with /uninstall, DOWNGRADE=1 and CHAIN_INSTALL=1. If it
        /// cannot be started this throws, and PerformDowngrade's catch reports the failure and
        /// cleans up.
        /// </summary>
        private void LaunchDowngradeUninstall()
        {
            log.Info("Downgrade: launching the uninstall (detached)");
            var arguments = new object[] { "/uninstall", "DOWNGRADE=1", "CHAIN_INSTALL=1" };
            ProcessExecutionDetails execDetails = default;
            if (!ProcessExtensions.TryExecute(DorlaTorProcess.UpdaterExePath, arguments, ref execDetails,
                    null, false, false, null, true, int.MaxValue, 1, false))
            {
                throw new Exception("Cannot start downgrade uninstall process");
            }
        }

        /// <summary>
        /// Removes the staged zip, updater and resume installer. Each deletion only logs its
        /// failure, so one locked file does not stop the others.
        /// </summary>
        private void CleanUpDowngradeStaging()
        {
            var productName = DorlaTorProcess.ProductName;
            DeleteDowngradeTargetPackage(DowngradeConstants.GetStagedContentZipPath(productName));
            DeleteDowngradeTargetPackage(DowngradeConstants.GetStagedUpdaterPath(productName));
            DeleteDowngradeTargetPackage(DowngradeConstants.GetStagedResumeInstallerPath(productName));
        }

        /// <summary>
        /// Missing files are skipped and deletion errors only logged, so cleanup never throws into
        /// a failure path.
        /// </summary>
        private void DeleteDowngradeTargetPackage(string path)
        {
            try
            {
                if (_fileSystemHelper.FileExistsInPath(path))
                {
                    _fileSystemHelper.DeleteFile(path);
                }
            }
            catch (Exception exception)
            {
                log.Warn(exception, "Downgrade: failed to delete " + path);
            }
        }

        /// <summary>
        /// Installs the downloaded update.zip. Under the lock it refuses during a downgrade or
        /// while an updater runs, then extracts, verifies the new updater's signature and version,
        /// checks disk space and launches the extracted updater. Each failure is reported as
        /// UPGRADE_FAILED.
        /// </summary>
        public virtual Task<bool> ExecuteUpdater(bool silent = false)
        {
            _ = _eventReporter.ReportEvent(
                ReportingEvent.BuildEvent("Upgrade", "UPGRADE_STARTED"));
            log.Info("Starting ExecuteUpdater");

            bool isMutexTaken = false;
            // Zero-wait: if another update activity holds the lock, this call returns at once.
            Monitor.TryEnter(_updateTaskLock, 0, ref isMutexTaken);
            if (!isMutexTaken)
            {
                log.Info("ExecuteUpdater cannot obtain lock");
                return Task.FromResult(true); // return 'true' because this is not error
            }

            try
            {
                if (_downgradeLockHeld)
                {
                    log.Info($"A downgrade is in progress, cancelling ExecuteUpdater");
                    return Task.FromResult(false);
                }

                if (IsUpdaterProcessRunning())
                {
                    log.Info($"Updater process is already running, cancelling ExecuteUpdater");
                    return Task.FromResult(false); // return false, because we don't know if another update of the same version will be executed
                }

                if (!_fileSystemHelper.FileExistsInPath(GetUpdateZipPath))
                {
                    log.Error("Zip file with updates not found");
                    _ = _eventReporter.ReportEvent(
                        ReportingEvent.BuildEvent("Upgrade", "UPGRADE_FAILED").WithError("",
                                "Zip file with updates not found"));
                    return Task.FromResult(false);
                }

                var extractedFiles = UnzipUpdates(GetUpdateZipPath);
                if (extractedFiles == null || extractedFiles.Length == 0)
                {
                    log.Error("No files found to upgrade after zip extract");
                    _ = _eventReporter.ReportEvent(
                        ReportingEvent.BuildEvent("Upgrade", "UPGRADE_FAILED").WithError("",
                                "No files found to upgrade after zip extract"));
                    return Task.FromResult(false);
                }

                // The same string becomes the updater's NewVersion and the expected file version
                // in VerifyUpdateFiles.
                var latestVersion = WebApi.AppConfig?.LatestVersion;
                var parameters = new UpdaterParams()
                {
                    CallType = UpdaterCallType.AppProcess,
                    NewVersion = latestVersion,
                    ProductName = DorlaTorProcess.ProductName,
                    ZipFile = GetUpdateZipPath,
                    InstallationDirectory = DorlaTorProcess.ExeDir,
                    Files = extractedFiles,
                    IsManualUpdate = silent
                };
                if (!VerifyUpdateFiles(latestVersion))
                {
                    log.Error("There are errors during files verification");
                    _ = _eventReporter.ReportEvent(
                        ReportingEvent.BuildEvent("Upgrade", "UPGRADE_FAILED").WithError("",
                                "There are errors during files verification"));

                    // A staged package that failed verification must not be reused: discard it so the
                    // next download attempt replaces it instead of repeating this exact cycle
                    log.Info("Discarding the staged update package after verification failure so it can be re-downloaded");
                    _ = DeleteDownloadedInstaller();
                    // The 0.0 sentinel makes DownloadUpdateAsync treat the version as not
                    // downloaded, and it also clears the registry notification value.
                    SetDownloadedUpdateVersion(new Version());
                    return Task.FromResult(false);
                }

                log.Info("Signatures and versions verification passed");

                ulong diskSpaceAvailable = 0, diskSpaceRequired = 0;
                // IsDiskSpaceEnough fills both ref values, which are used here only for the log
                // and event text.
                if (!UpdaterHelper.IsDiskSpaceEnough(ref diskSpaceAvailable,
                        ref diskSpaceRequired, extractedFiles))
                {
                    log.Warn(
                        $"No disk space available for upgrade. Available: {diskSpaceAvailable} required: {diskSpaceRequired}");
                    _ = _eventReporter.ReportEvent(
                        ReportingEvent.BuildEvent("Upgrade", "UPGRADE_FAILED").WithError("",
                                $"No disk space available for upgrade. Available: {diskSpaceAvailable} required: {diskSpaceRequired}"));
                    return Task.FromResult(false);
                }

                // Throws if the extracted updater is missing or cannot be started; the catch below
                // reports that as UPGRADE_FAILED.
                LaunchUpdaterProcess(parameters);

                return Task.FromResult(true);
            }
            catch (Exception exception)
            {
                log.Warn(exception, "Cannot execute update");
                _ = _eventReporter.ReportEvent(
                    ReportingEvent.BuildEvent("Upgrade", "UPGRADE_FAILED")
                        .WithErrorAndCallStack(string.Empty, exception.Message, exception.StackTrace));
                log.Error(exception, "Update failed with exception");
                return Task.FromResult(false);
            }
            finally
            {
                // Released on every path, including the early returns inside the try.
                Monitor.Exit(_updateTaskLock);
            }
        }

        /// <summary>
        /// Stores the outcome and sends the success event now if a previous session exists;
        /// otherwise OnSessionStarted sends it later.
        /// </summary>
        public Task OnUpgradeCompleted(bool isSuccess)
        {
            _upgradeCompleted = isSuccess;
            ReportUpgradeFinishedIfSessionStarted();
            return Task.CompletedTask;
        }

        private bool IsUpdaterProcessRunning()
        {
            return DorlaTorProcess.IsUpdaterRunning();
        }

        /// <summary>
        /// Clears the extraction directory, extracts every file entry with its folder structure and
        /// returns the entries' relative paths with backslash separators, so bin/x64/a.dll becomes
        /// bin\x64\a.dll. Any error returns null, which callers treat like an empty result.
        /// </summary>
        protected string[] UnzipUpdates(string zipFileName)
        {
            log.Info(LogIdentity.Update(1) + "Unzipping update");

            try
            {
                _fileSystemHelper.DeleteDirectory(UpdatesExtractedDir, true);
                var extractedFiles = new List<string>();

                using (var archive = ArchiveFactory.Open(zipFileName))
                {
                    foreach (var entry in archive.Entries.Where(entry => !entry.IsDirectory))
                    {
                        // UpdatesExtractedDir is read again for each entry, which recreates the
                        // directory deleted above.
                        entry.WriteToDirectory(UpdatesExtractedDir,
                            new ExtractionOptions() { ExtractFullPath = true, Overwrite = true });
                        extractedFiles.Add(entry.Key.Replace('/', '\\'));
                    }
                }

                // Keys still ending in a backslash name folders, so they are left out of the
                // returned list.
                return extractedFiles.Where(file => !file.EndsWith("\\")).ToArray();
            }
            catch (Exception exception)
            {
                log.Error(exception, "Unexpected error during extracting zip");
                return null;
            }
        }

        /// <summary>
        /// Checks only the extracted updater: its certificate must be valid for the updater's or
        /// the service's recorded publisher, and its FileVersion string must equal versionToVerify
        /// exactly. The comparison is textual, so 5.2.0 does not match 5.2.0.0.
        /// </summary>
        protected bool VerifyUpdateFiles(string versionToVerify)
        {
            log.Info(LogIdentity.Update(2) + "Verifying update");

            try
            {
                var newUpdaterPath = DorlaTorProcess.GetExtractedUpdaterExePath();

                var serviceFileToValidate =
                    FilesToValidateInitializer.GetFilesToValidate().FirstOrDefault(file => file.FileName == DorlaTorProcess.ServiceExePath);

                if (serviceFileToValidate == null)
                {
                    // A missing manifest record throws into the catch below, which turns it into
                    // false.
                    throw new Exception("Missing service file validation record");
                }

                var updaterFileToValidate =
                    FilesToValidateInitializer.GetFilesToValidate().FirstOrDefault(file => file.FileName == DorlaTorProcess.UpdaterExePath);

                if (updaterFileToValidate == null)
                {
                    throw new Exception("Missing updater file validation record");
                }

                var validateUpdaterFileByUpdaterIssuer = new FileToValidate()
                {
                    FileName = newUpdaterPath,
                    CertificateHash = null,
                    IssuedTo = updaterFileToValidate.IssuedTo
                };

                var validateUpdaterFileByServiceIssuer = new FileToValidate()
                {
                    FileName = newUpdaterPath,
                    CertificateHash = null,
                    IssuedTo = serviceFileToValidate.IssuedTo
                };

                // One valid publisher is enough; both messages are logged only when neither
                // matches.
                if (!FileIntegrityValidation.CertificateIsValid(validateUpdaterFileByUpdaterIssuer, out var updaterValidationError) &&
                    !FileIntegrityValidation.CertificateIsValid(validateUpdaterFileByServiceIssuer, out var serviceValidationError))
                {
                    var fileName = Path.GetFileName(newUpdaterPath);
                    log.Error($"Upgrade validation error for file {fileName}: {updaterValidationError} {serviceValidationError}");
                    return false;
                }

                var fileVersionInfo = FileVersionInfo.GetVersionInfo(newUpdaterPath);
                if (fileVersionInfo.FileVersion != versionToVerify)
                {
                    var fileName = Path.GetFileName(newUpdaterPath);
                    log.Error(
                        $"Version check error for file {fileName}: version {fileVersionInfo.FileVersion}, but expected {versionToVerify}");
                    return false;
                }
            }
            catch (Exception exception)
            {
                log.Error(exception, "Unexpected error during files verification");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Records the attempt, writes the parameters as callargs.json and starts the extracted
        /// updater with /update:&lt;that file&gt;. The attempt is saved before the launch, so a
        /// launch that never comes back still counts. Example: the first launch for 5.3 sets count
        /// 1, a second makes it 2, and a download of 5.4 restarts it at 1.
        /// </summary>
        private void LaunchUpdaterProcess(UpdaterParams updaterParams)
        {
            log.Info(LogIdentity.Update(3) + "Starting update");

            if (_state.AttemptedUpdateVersion != _state.DownloadedUpdateVersion)
            {
                _state.AttemptedUpdateVersion = _state.DownloadedUpdateVersion;
                _state.UpdateAttemptsCount = 1;
            }
            else
            {
                _state.UpdateAttemptsCount ++;
            }

            _storage.Save(_state);
            log.Info($"Attempt {_state.UpdateAttemptsCount} to install update {_state.AttemptedUpdateVersion}");

            log.Info("Starting updater process");
            // The updater taken from the package is started, not the installed one.
            var updaterTempPath = DorlaTorProcess.GetExtractedUpdaterExePath();

            if (!_fileSystemHelper.FileExistsInPath(updaterTempPath))
            {
                throw new FileNotFoundException("Updater executable not found", updaterTempPath);
            }

            var serializedParams = JsonConvert.SerializeObject(updaterParams);

            var updateFilePath = Path.Combine(UpdatesExtractedDir, "callargs.json");
            // Written after UnzipUpdates, which would otherwise wipe it along with the rest of the
            // directory.
            _fileSystemHelper.WriteAllText(updateFilePath, serializedParams);

            ProcessExecutionDetails execDetails = default;
            if (!ProcessExtensions.TryExecute(updaterTempPath, new object[]
                {
                    "/update:" + updateFilePath
                }, ref execDetails, null, false, false, null, true, int.MaxValue, 1, false))
            {
                throw new Exception("Cannot start updater process");
            }
        }

        /// <summary>
        /// Sends UPGRADE_SUCCEED once, when both a successful outcome and a previous session exist.
        /// Both OnUpgradeCompleted and OnSessionStarted call it, so whichever comes second sends
        /// it. A false outcome stays stored and is never sent here.
        /// </summary>
        private void ReportUpgradeFinishedIfSessionStarted()
        {
            if (_upgradeCompleted != true)
            {
                return;
            }

            // Wait until a session is available
            if (_eventReporter.GetPreviousSession() == null)
            {
                return;
            }

            _ = _eventReporter.ReportEvent(ReportingEvent.BuildEvent("Upgrade", "UPGRADE_SUCCEED"));
            _upgradeCompleted = null; // event is sent, mark upgrade as reported in memory
        }

        /// <summary>
        /// Sends the STARTED/FAILED pair with the reason and removes any stored downgrade result
        /// under the lock, so the next session start reports no second outcome for this attempt.
        /// </summary>
        private void ReportDowngradeFailed(string reason)
        {
            _ = _eventReporter.ReportEvent(ReportingEvent.BuildEvent("Downgrade", "DOWNGRADE_STARTED"));
            _ = _eventReporter.ReportEvent(ReportingEvent.BuildEvent("Downgrade", "DOWNGRADE_FAILED")
                .WithContextParam("reason", reason));
            lock (_updateTaskLock)
            {
                DowngradeResult.Delete(DorlaTorProcess.ProductName);
            }
        }

        /// <summary>
        /// Called when a session starts after a downgrade: reports the result left behind by the
        /// downgrade process, if any.
        /// </summary>
        private void ReportDowngradeResultIfAvailable()
        {
            // With no session yet, the result stays on disk and is reported at a later session
            // start.
            if (_eventReporter.GetPreviousSession() == null)
            {
                return;
            }

            DowngradeResult result;
            // Read and delete happen in one lock hold, so the same stored result cannot be read
            // twice.
            lock (_updateTaskLock)
            {
                result = DowngradeResult.Read(DorlaTorProcess.ProductName);
                if (result == null)
                {
                    return;
                }

                // Remove before sending so the result cannot be reported twice
                DowngradeResult.Delete(DorlaTorProcess.ProductName);
            }

            // Every outcome goes out as STARTED followed by SUCCEEDED or FAILED, matching the
            // pairs sent by the in-process failure paths.
            _ = _eventReporter.ReportEvent(ReportingEvent.BuildEvent("Downgrade", "DOWNGRADE_STARTED"));
            _ = _eventReporter.ReportEvent(BuildDowngradeOutcomeEvent(result));
        }

        /// <summary>
        /// A null failure reason is sent as an empty string, and unrestorable fields are attached
        /// in both cases.
        /// </summary>
        private static ReportingEvent BuildDowngradeOutcomeEvent(DowngradeResult result)
        {
            if (result.Succeeded)
            {
                return ReportingEvent.BuildEvent("Downgrade", "DOWNGRADE_SUCCEEDED")
                    .WithContextParam("unrestorableFields", result.UnrestorableFields);
            }

            return ReportingEvent.BuildEvent("Downgrade", "DOWNGRADE_FAILED")
                .WithContextParam("reason", result.Reason ?? string.Empty)
                .WithContextParam("unrestorableFields", result.UnrestorableFields);
        }

        /// <summary>
        /// Only deletions change state; creations and changes are logged and ignored, because
        /// DoDownload records the version itself once the transfer ends.
        /// </summary>
        protected void OnUpdateFileChanged(object sender, FileSystemEventArgs e)
        {
            if (!"update.zip".Equals(e.Name, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            log.Trace($"OnUpdateFileChanged {e.Name} {e.ChangeType}");
            if (e.ChangeType == WatcherChangeTypes.Deleted)
            {
                SetDownloadedUpdateVersion(new Version()); // mark update file as removed
            }
        }

        /// <param name="downloadedVersion"> 'new Version()' can be used to remove upgrade file. </param>
        protected void SetDownloadedUpdateVersion(Version downloadedVersion)
        {
            // Each change is saved, then mirrored in the registry notification value.
            _state.DownloadedUpdateVersion = downloadedVersion;
            _storage.Save(_state);
            ShouldShowNotification();
        }

        /// <summary>
        /// Sets DownloadedUpdateVersionRegVal under SOFTWARE\&lt;product name&gt; when update.zip
        /// exists and the running version needs updating to the recorded one; otherwise it deletes
        /// the value, which is what the 0.0 sentinel achieves.
        /// </summary>
        private void ShouldShowNotification()
        {
            string regUpdateDownloadValueName = DorlaTor.Core.Misc.Constants.DownloadedUpdateVersionRegVal;
            string registryKeyPath = $"SOFTWARE\\{DorlaTorProcess.ProductName}";
            Version updateVersion = _state.DownloadedUpdateVersion;

            if (_fileSystemHelper.FileExistsInPath(GetUpdateZipPath) &&
                VersionHelper.NeedUpdateTo(Utils.GetCurrentAppVersion, updateVersion))
            {
                RegistryManager.SetValue(registryKeyPath, regUpdateDownloadValueName, updateVersion);
            }
            else
            {
                RegistryManager.DeleteValue(registryKeyPath, regUpdateDownloadValueName);
            }
        }

        /// <summary>
        /// True when the extracted updater is absent or has been removed; false when the lock is
        /// busy or deletion keeps failing. Both Should* checks stop when it returns false.
        /// </summary>
        protected bool TryRemoveUpdaterExecutable()
        {
            var updaterFile = DorlaTorProcess.GetExtractedUpdaterExePath();
            if (!_fileSystemHelper.FileExistsInPath(updaterFile))
                return true;

            // Faster check that lock is busy without waiting
            var isLockTaken = false;
            Monitor.TryEnter(_updateTaskLock, 0, ref isLockTaken);
            if (!isLockTaken)
            {
                log.Info($"Cannot remove {updaterFile}, other update activity is running...");
                return false;
            }

            try
            {
                log.Info($"Removing {updaterFile}...");
                // Five attempts, with a 1 s sleep after each of the first four failures: the count
                // goes 4, 3, 2, 1, 0, and the fifth failure returns false after about 4 s. The
                // lock stays held during the sleeps, so other TryEnter callers back off.
                var retryCount = 5;

                while (true)
                {
                    retryCount--; // each retry last one sec
                    try
                    {
                        _fileSystemHelper.DeleteFile(updaterFile);
                        log.Info($"{updaterFile} removed");
                        return true;
                    }
                    catch (Exception exception)
                    {
                        if (retryCount == 0)
                        {
                            log.Warn(exception, "Cannot remove updater executable");
                            return false;
                        }

                        Thread.Sleep(1000);
                    }
                }
            }
            finally
            {
                Monitor.Exit(_updateTaskLock);
            }
        }

        /// <summary>
        /// Cancels both kinds of download and waits up to 30 s for each. Tokens are cancelled and
        /// tasks captured under the lock, but the waits happen after releasing it, since each
        /// task's finally takes the same lock to clear its field and would otherwise block until
        /// the timeout.
        /// </summary>
        public Task CancelDownloadUpdateTask()
        {
            log.Trace($"CancelDownloadUpdateTask() Start");
            Task updateDownloadTask = null;
            Task downgradeDownloadTask = null;

            lock (_updateTaskLock)
            {
                if (!_updateTaskCancellationTokenSource.IsCancellationRequested)
                    _updateTaskCancellationTokenSource.Cancel();

                if (!_downgradeDloadCancellationTokenSource.IsCancellationRequested)
                    _downgradeDloadCancellationTokenSource.Cancel();

                updateDownloadTask = _currentDloadTask;
                downgradeDownloadTask = _currentDowngradeDloadTask;
            }

            if (updateDownloadTask != null)
            {
                // Wait rethrows task faults as AggregateException. Only cancellation is swallowed
                // here; any other fault reaches the caller.
                try
                {
                    // A timeout only logs; the task keeps running and clears its own field later.
                    if (!updateDownloadTask.Wait(TimeSpan.FromSeconds(30)))
                    {
                        log.Warn("Update download did not stop within the cancel timeout");
                    }
                }
                catch (AggregateException exception) when (exception.InnerException is OperationCanceledException)
                {
                    log.Trace("Canceled!!!");
                }
            }

            if (downgradeDownloadTask != null)
            {
                try
                {
                    if (!downgradeDownloadTask.Wait(TimeSpan.FromSeconds(30)))
                    {
                        log.Warn("Downgrade download did not stop within the cancel timeout");
                    }
                }
                catch (AggregateException exception) when (exception.InnerException is OperationCanceledException)
                {
                    log.Trace("Downgrade download canceled");
                }
            }

            log.Trace($"CancelDownloadUpdateTask() Finish");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Streams the response into update.zip with progress callbacks and retries on errors;
        /// cancellation is not caught and ends the download at once. On success it records the
        /// config's latest version as downloaded and deletes the bundled content.zip.
        /// </summary>
        private void DoDownload(string exeAddress, CancellationToken cancelDownload)
        {
            // Three attempts: failures one and two each sleep 5 s, and the third is rethrown to
            // the download task.
            var retryCount = 3;

            log.Trace("DownloadTaskBody() Start");
            while (retryCount > 0)
            {
                try
                {
                    log.Trace($"Downloading {exeAddress} to {GetUpdateZipPath}, retries left = {retryCount}");
                    var request = _backEndRequest.NewRequest(exeAddress);
                    _backEndRequest.SetMethod(request, "GET");
                    using var response = _backEndRequest.GetResponse(request);
                    var receivingBytesCount = response.ContentLength;
                    // FileMode.Create truncates, so a retry overwrites the partial file from the
                    // failed attempt.
                    using (var fileStream = new FileStream(GetUpdateZipPath, FileMode.Create))
                    using (var responseContent = response.GetResponseStream())
                    {
                        var buffer = new byte[100000];
                        int length;
                        long allBytesCount = 0;

                        while ((length = responseContent.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            cancelDownload.ThrowIfCancellationRequested();

                            fileStream.Write(buffer, 0, length);

                            allBytesCount += length;
                            // Whole percent of ContentLength, truncated. Example: 30,000,000 of
                            // 120,000,000 bytes gives 25. A value is broadcast only when it passes
                            // the highest one sent, so after a retry callbacks resume only above
                            // that value.
                            var progress = (short)(allBytesCount * 100.0 / receivingBytesCount);
                            // Report update progress via agent callback
                            if (progress > _downloadedProgress)
                            {
                                _downloadedProgress = progress;
                                _ = _serverCallInvoker.BroadcastCallback(typeof(IAgentUpdatesCallback),
                                    nameof(IAgentUpdatesCallback.OnDowloadProgress), progress);
                            }
                        }
                    }
                }
                catch (Exception exception) when (!(exception is OperationCanceledException))
                {
                    retryCount--;
                    if (retryCount == 0)
                    {
                        log.Error(exception, "Error downloading update");
                        throw;
                    }
                    else
                    {
                        // Thread.Sleep ignores the token, so a cancel during this pause takes
                        // effect after the next read.
                        Thread.Sleep(5000);
                    }

                    // Try again
                    continue;
                }

                break;
            }

            // Checked after the loop. A missing file leaves DownloadedUpdateVersion unchanged,
            // which makes the silent continuation try again.
            if (!_fileSystemHelper.FileExistsInPath(GetUpdateZipPath))
            {
                log.Warn($"Weird! Downloaded file {GetUpdateZipPath} is missing!");
            }
            else
            {
                // The recorded version comes from the current config, not from the file;
                // VerifyUpdateFiles checks the file's own version at install time.
                SetDownloadedUpdateVersion(new Version(WebApi.AppConfig.LatestVersion));

                // File has been downloaded so the fallback content.zip is no longer needed
                TryDeleteFallbackPackage();
            }

            log.Trace("DownloadTaskBody() Finish");
        }

        /// <summary>
        /// Runs in order: remove the extracted updater, confirm an update exists, make sure
        /// update.zip is present, then honour AutomaticUpdates. A missing zip starts the background
        /// download when automatic updates are on and returns false, so a later call finds the zip
        /// ready.
        /// </summary>
        private bool ShouldApplyAutoUpdateImmediately()
        {
            if (!TryRemoveUpdaterExecutable())
            {
                return false;
            }

            if (WebApi.AppConfig == null || !VersionHelper.NeedUpdateTo(Utils.GetCurrentAppVersion,
                    new Version(WebApi.AppConfig.LatestVersion)))
            {
                return false;
            }

            if (!_fileSystemHelper.FileExistsInPath(GetUpdateZipPath))
            {
                if ((bool)_userSettingsService.GetSettings().AutomaticUpdates)
                {
                    StartAutoUpdate();
                }

                return false;
            }

            // Null settings or a null setting count as off.
            return (bool)(_userSettingsService.GetSettings()?.AutomaticUpdates ?? (UserProfileSetting<bool>)false);
        }

        /// <summary>
        /// Determines whether the bundled fallback package should be applied.
        /// </summary>
        private bool ShouldApplyFallbackUpdate()
        {
            // Without content.zip beside the executables there is nothing to apply.
            if (!_fileSystemHelper.FileExistsInPath(GetFallbackUpdateFile))
            {
                return false;
            }

            // Downgrades own the updater handoff: a fallback package must never race the
            // privileged downgrade process
            if (IsAutoDowngradeAllowed(Utils.GetCurrentAppVersion, WebApi.AppConfig?.LatestVersion) ||
                DowngradeState.Read(DorlaTorProcess.ProductName) != null)
            {
                // Also skipped while a stored downgrade state record exists.
                return false;
            }

            // The extracted updater is removed only after the other checks pass, so nothing is
            // deleted when the fallback does not apply.
            if (!TryRemoveUpdaterExecutable())
            {
                return false;
            }

            log.Info($"content.zip detected in install folder, will attempt fallback update");
            return true;
        }

        /// <summary>
        /// Applies the update content bundled in content.zip. The package goes through the same
        /// extract / updater handoff pipeline as a regular downloaded update.
        /// </summary>
        private Task<bool> ExecuteContentZipUpdate()
        {
            // Same lock, downgrade and updater-process guards as ExecuteUpdater, but a busy lock
            // returns false here, and there is no attempt counting or event reporting.
            log.Info("Starting ExecuteContentZipUpdate");

            bool isMutexTaken = false;
            Monitor.TryEnter(_updateTaskLock, 0, ref isMutexTaken);
            if (!isMutexTaken)
            {
                log.Info("ExecuteContentZipUpdate cannot obtain lock");
                return Task.FromResult(false);
            }

            try
            {
                if (_downgradeLockHeld)
                {
                    log.Info($"A downgrade is in progress, cancelling content.zip update");
                    return Task.FromResult(false);
                }

                if (IsUpdaterProcessRunning())
                {
                    log.Info($"Updater process is already running, cancelling content.zip update");
                    return Task.FromResult(false);
                }

                var packagePath = GetFallbackUpdateFile;
                // Extracts into the shared directory; the returned list is handed to the updater.
                var extractedFiles = UnzipUpdates(packagePath);
                if (extractedFiles == null || extractedFiles.Length == 0)
                {
                    log.Error("No files found after extracting content.zip");
                    return Task.FromResult(false);
                }

                // Every executable/DLL the updater will install from content.zip must be trusted
                if (!HasTrustedPackagePayload())
                {
                    log.Error("content.zip payload signature verification failed");
                    return Task.FromResult(false);
                }

                // The installed updater, which is what actually runs, is verified instead of the packaged one
                if (!InstalledUpdaterSignatureIsValid())
                {
                    log.Error("Installed updater signature verification failed");
                    return Task.FromResult(false);
                }

                // Use the installed updater's own version (not the package's) as
                // the target version for this fallback update.
                var targetVersion = FileVersionInfo.GetVersionInfo(DorlaTorProcess.UpdaterExePath).FileVersion;

                // Disk space is checked against the extracted files only after both signature
                // checks have passed.
                ulong diskSpaceAvailable = 0, diskSpaceRequired = 0;
                if (!UpdaterHelper.IsDiskSpaceEnough(ref diskSpaceAvailable,
                        ref diskSpaceRequired, extractedFiles))
                {
                    log.Warn($"No disk space for content.zip update. Available: {diskSpaceAvailable} required: {diskSpaceRequired}");
                    return Task.FromResult(false);
                }

                var parameters = new UpdaterParams()
                {
                    CallType = UpdaterCallType.AppProcess,
                    NewVersion = targetVersion,
                    ProductName = DorlaTorProcess.ProductName,
                    ZipFile = packagePath,
                    InstallationDirectory = DorlaTorProcess.ExeDir,
                    Files = extractedFiles
                };

                // Throws if the updater cannot be started; the catch logs it and returns false.
                LaunchInstalledUpdaterForContentZip(parameters);

                return Task.FromResult(true);
            }
            catch (Exception exception)
            {
                log.Warn(exception, "Cannot execute content.zip update");
                return Task.FromResult(false);
            }
            finally
            {
                Monitor.Exit(_updateTaskLock);
            }
        }

        /// <summary>
        /// Launches the currently installed updater executable, rather than the one just extracted
        /// from content.zip.
        /// </summary>
        private void LaunchInstalledUpdaterForContentZip(UpdaterParams updaterParams)
        {
            // Writes callargs.json into the extraction directory as LaunchUpdaterProcess does, but
            // starts the installed updater instead of the extracted one.
            log.Info("Starting installed updater for content.zip update");

            var serializedParams = JsonConvert.SerializeObject(updaterParams);
            var updateFilePath = Path.Combine(UpdatesExtractedDir, "callargs.json");
            _fileSystemHelper.WriteAllText(updateFilePath, serializedParams);

            var updaterPath = DorlaTorProcess.UpdaterExePath;
            ProcessExecutionDetails execDetails = default;
            if (!ProcessExtensions.TryExecute(updaterPath, new object[]
                {
                    "/update:" + updateFilePath
                }, ref execDetails, null, false, false, null, true, int.MaxValue, 1, false))
            {
                throw new Exception("Cannot start installed updater process for content.zip update");
            }
        }

        /// <summary>
        /// Verifies the signature of the currently installed updater executable against the
        /// publishers recorded for the updater and the service.
        /// </summary>
        private bool InstalledUpdaterSignatureIsValid()
        {
            // Passes when the installed updater's certificate is valid for either the updater's or
            // the service's recorded publisher; a missing record throws and becomes false.
            log.Info("Verifying installed updater signature");

            try
            {
                var updaterPath = DorlaTorProcess.UpdaterExePath;

                var serviceFileToValidate = FilesToValidateInitializer.GetFilesToValidate()
                    .FirstOrDefault(file => file.FileName == DorlaTorProcess.ServiceExePath);
                if (serviceFileToValidate == null)
                {
                    throw new Exception("Missing service file validation record");
                }

                var updaterFileToValidate = FilesToValidateInitializer.GetFilesToValidate()
                    .FirstOrDefault(file => file.FileName == DorlaTorProcess.UpdaterExePath);
                if (updaterFileToValidate == null)
                {
                    throw new Exception("Missing updater file validation record");
                }

                var validateByUpdaterIssuer = new FileToValidate
                {
                    FileName = updaterPath,
                    CertificateHash = null,
                    IssuedTo = updaterFileToValidate.IssuedTo
                };
                var validateByServiceIssuer = new FileToValidate
                {
                    FileName = updaterPath,
                    CertificateHash = null,
                    IssuedTo = serviceFileToValidate.IssuedTo
                };

                if (!FileIntegrityValidation.CertificateIsValid(validateByUpdaterIssuer, out var updaterError) &&
                    !FileIntegrityValidation.CertificateIsValid(validateByServiceIssuer, out var serviceError))
                {
                    log.Error("Installed updater signature verification error: " + updaterError + " " + serviceError);
                    return false;
                }

                log.Info("Installed updater signature verification passed");
                return true;
            }
            catch (Exception exception)
            {
                log.Error(exception, "Unexpected error verifying installed updater");
                return false;
            }
        }

        /// <summary>
        /// Deletes content.zip once a regular downloaded update has been committed,
        /// so the fallback package is no longer applied (update.zip takes priority).
        /// </summary>
        private void TryDeleteFallbackPackage()
        {
            // Errors are only logged, so a completed download is never failed by this cleanup.
            try
            {
                if (_fileSystemHelper.FileExistsInPath(GetFallbackUpdateFile))
                {
                    _fileSystemHelper.DeleteFile(GetFallbackUpdateFile);
                    log.Info("Deleted content.zip after successful update.zip download");
                }
            }
            catch (Exception exception)
            {
                log.Warn(exception, "Cannot delete content.zip: " + GetFallbackUpdateFile);
            }
        }

        /// <summary>
        /// Determines whether the automatic downgrade should trigger: the reported latest version can
        /// be downgraded to from the running one and automatic updates are enabled.
        /// </summary>
        private bool IsAutoDowngradeAllowed(Version current, string latestVersionText)
        {
            // Null or unparseable text means no downgrade.
            if (latestVersionText == null || !Version.TryParse(latestVersionText, out var latest))
            {
                return false;
            }

            return IsAutoDowngradeAllowed(current, latest);
        }

        private bool IsAutoDowngradeAllowed(Version current, Version target)
        {
            // Respect the "Install latest version automatically" preference for downgrades too
            var autoInstallEnabled = (bool)(_userSettingsService.GetSettings()?.AutomaticUpdates ?? (UserProfileSetting<bool>)false);
            // Both must hold: AutomaticUpdates on, with null settings counting as off, and
            // CanDowngradeTo the target.
            return autoInstallEnabled && VersionHelper.CanDowngradeTo(current, target);
        }

        /// <summary>
        /// Checks whether an install is in progress by probing the global install lock.
        /// </summary>
        private bool IsInstallerRunning()
        {
            // Only tests whether the named global mutex exists. The handle is disposed at once and
            // the mutex is never acquired.
            try
            {
                // Opening the lock proves an install is in progress
                if (Mutex.TryOpenExisting("Global\\_ZenroraInstallRunning", out var existing))
                {
                    existing.Dispose();
                    return true;
                }

                return false;
            }
            catch (Exception exception)
            {
                // Treat as "running" when the check itself fails (fail safe against a double install)
                log.Warn(exception, "Downgrade: failed to probe the install lock; assuming an install is running");
                return true;
            }
        }

        /// <summary>
        /// Each session start begins a background download when AutomaticUpdates is on.
        /// </summary>
        Task ISessionListener.OnSessionStarting(SessionInfo session)
        {
            if ((bool)_userSettingsService.GetSettings().AutomaticUpdates)
            {
                StartAutoUpdate();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Sends any pending upgrade success and stored downgrade outcome, now that the event
        /// reporter can have a previous session.
        /// </summary>
        Task ISessionListener.OnSessionStarted(SessionInfo session)
        {
            ReportUpgradeFinishedIfSessionStarted();
            ReportDowngradeResultIfAvailable();
            return Task.CompletedTask;
        }

        void ISessionListener.OnSessionEnded(SessionInfo session)
        {
        }
    }
}
