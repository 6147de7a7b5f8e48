/*
 * Downloads, verifies and launches agent upgrades and downgrades, and keeps a small persisted
 * record of attempts so failed installs are capped and reported. Upgrades flow from a version
 * check against the web API configuration, to a background download of update.zip with progress
 * broadcasts and ten-minute silent retries, to extraction, signature and version checks, and
 * finally to starting the extracted updater with a JSON argument file. Downgrades download a
 * staged content package, verify it, back up configuration, stage resume binaries and start a
 * detached uninstall. A fallback path installs a content.zip found in the install folder through
 * the already installed updater. The syncRoot monitor and a few flags keep these activities from
 * overlapping, and session events start auto-updates and report the results left by previous runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using EventReporting;
using FileStore;
using HttpTransport;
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
using SessionEvents;
using SettingsStorage;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;
using VpnExtensions;
using VpnService;

namespace AgentUpdates {
    /// <summary>
    /// Serves the updates IPC interface and listens to session events; one instance owns the update
    /// download, the downgrade download and the persisted attempt state.
    /// </summary>
    public class AgentUpdatesService :
        DorlaTor.Core.Ipc.Service.IAgentUpdatesSvc,
        ISessionListener {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly IVpnServiceHost agentStateManager;
        private readonly IProfileSyncTarget userSettingsProvider;
        private readonly EventReporterBase eventReporter;
        private readonly FileSystemWatcher updateFileWatcher;
        /// <summary>
        /// Highest percentage already broadcast for the current download, so each value is sent at
        /// most once; reset to 0 when a download ends.
        /// </summary>
        private int downloadProgress;
        /// <summary>
        /// Guards downloadTask, downgradeDownloadTask and downgradeInProgress, and is also taken
        /// with a zero-timeout TryEnter so upgrade, content.zip install, downgrade and updater
        /// removal give up at once instead of queueing behind each other.
        /// </summary>
        private readonly object syncRoot;
        /// <summary>
        /// Non-null only while an update download runs; callers that find it set join it instead of
        /// starting a second download.
        /// </summary>
        private Task<bool> downloadTask;
        /// <summary>
        /// Non-null only while the downgrade package download runs; it is cleared in that
        /// download's finally block.
        /// </summary>
        private Task downgradeDownloadTask;
        /// <summary>
        /// Set under syncRoot once a downgrade is committed and cleared when TriggerDowngrade
        /// returns; upgrade and content.zip paths refuse to run while it is set.
        /// </summary>
        private bool downgradeInProgress;
        /// <summary>
        /// 0 or 1, switched with Interlocked so only one TryStartForcedUpgrade body runs at a time.
        /// </summary>
        private int forcedUpgradeRunning;
        /// <summary>
        /// Replaced with a fresh source once cancelled, so a download started after
        /// CancelDownloadUpdateTask is not born cancelled.
        /// </summary>
        private CancellationTokenSource downloadCancellation;
        private CancellationTokenSource downgradeDownloadCancellation;
        private readonly FileStorage<AgentUpdatesService.AgentUpdatesState> stateStorage;
        /// <summary>
        /// Loaded once in the constructor, then changed in place and saved through stateStorage
        /// after every change.
        /// </summary>
        private readonly AgentUpdatesService.AgentUpdatesState state;
        private IServerCallInvoker callInvoker;
        /// <summary>
        /// Holds an upgrade result reported over IPC until a user profile exists to report it; null
        /// means nothing is pending.
        /// </summary>
        private bool? upgradeSucceeded;
        private readonly IHttpTransport httpClient;
        private readonly IFileStore fileSystem;

        /// <summary>
        /// Returns the updates folder, creating it first so the file watcher and state storage
        /// built on it in the constructor have a folder to bind to.
        /// </summary>
        private static string GetUpdatesDirectory() {
            string updatesDirectory = DorlaTorProcess.GetAppDataDirectory("Updates");
            if (!Directory.Exists(updatesDirectory)) {
                Directory.CreateDirectory(updatesDirectory);
            }

            return updatesDirectory;
        }

        private static string GetExtractedUpdateDirectory() {
            string extractedUpdateDirectory = DorlaTorProcess.GetExtractedUpdateDirectory();
            if (!Directory.Exists(extractedUpdateDirectory)) {
                Directory.CreateDirectory(extractedUpdateDirectory);
            }

            return extractedUpdateDirectory;
        }

        /// <summary>
        /// update.zip inside the updates folder; the watcher, the download, the installer and the
        /// registry value all use this single path.
        /// </summary>
        public static string GetUpdateZipPath() {
            return Path.Combine(GetUpdatesDirectory(), "update.zip");
        }

        /// <summary>
        /// Fallback package location, looked up in the installed program's folder rather than in
        /// the updates folder.
        /// </summary>
        private static string GetContentZipPath() {
            return Path.Combine(DorlaTorProcess.ExeDir, "content.zip");
        }

        public AgentUpdatesService(IVpnServiceHost agentStateManager, IProfileSyncTarget userSettingsProvider, IServerCallInvoker callInvoker, EventReporterBase eventReporter, IHttpTransport httpClient, IFileStore fileSystem) {
            // Watches only update.zip; its Deleted event resets the recorded downloaded version so
            // a missing package is fetched again.
            this.updateFileWatcher = new FileSystemWatcher(GetUpdatesDirectory()) {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.CreationTime,
                Filter = "update.zip",
                EnableRaisingEvents = true
            };
            this.syncRoot = new object();
            this.downloadCancellation = new CancellationTokenSource();
            this.downgradeDownloadCancellation = new CancellationTokenSource();
            // State is persisted in the same updates folder that holds update.zip.
            this.stateStorage = FileStorage<AgentUpdatesService.AgentUpdatesState>.ForDirectory(GetUpdatesDirectory());
            this.callInvoker = callInvoker;
            // Registered before the state is loaded further down, so this object becomes the
            // handler for the updates IPC interface as soon as it is constructed.
            this.callInvoker.RegisterCallHandler(typeof(DorlaTor.Core.Ipc.Service.IAgentUpdatesSvc), this);
            this.agentStateManager = agentStateManager;
            this.userSettingsProvider = userSettingsProvider;
            this.eventReporter = eventReporter;
            this.httpClient = httpClient;
            this.fileSystem = fileSystem;
            // If the running version equals the version whose install was being attempted, that
            // install succeeded; the attempt counter and version are cleared and saved. Example:
            // AttemptedUpdateVersion 5.2 and running 5.2 gives count 0 and a null version.
            this.state = this.stateStorage.Load();
            if (DorlaTor.Core.Utils.GetCurrentAppVersion == this.state.AttemptedUpdateVersion) {
                this.state.UpdateAttemptsCount = 0;
                this.state.AttemptedUpdateVersion = null;
                this.stateStorage.Save(this.state);
                Log.Info($"Update to {DorlaTor.Core.Utils.GetCurrentAppVersion} succeeded, resetting attempt count");
            }

            // A recorded downgrade target no longer needs a downgrade once the running version has
            // reached it, so the downgrade counter is cleared as well.
            Version attemptedDowngradeVersion = this.state.AttemptedDowngradeVersion;
            if (attemptedDowngradeVersion != null && !VersionHelper.NeedDowngradeTo(DorlaTor.Core.Utils.GetCurrentAppVersion, attemptedDowngradeVersion)) {
                this.state.DowngradeAttemptsCount = 0;
                this.state.AttemptedDowngradeVersion = null;
                this.stateStorage.Save(this.state);
                Log.Info($"Downgrade to {attemptedDowngradeVersion} reached, resetting attempt count");
            }

            // Created and Changed are only logged by the handler; Deleted is the event that
            // changes state.
            this.updateFileWatcher.Created += this.OnUpdateFileChanged;
            this.updateFileWatcher.Changed += this.OnUpdateFileChanged;
            this.updateFileWatcher.Deleted += this.OnUpdateFileChanged;
            this.agentStateManager.ForcedUpgradeRequested += this.OnForcedUpgradeRequested;
        }

        public Task<int> GetFailedUpdatesCount() {
            return Task.FromResult(this.state.UpdateAttemptsCount);
        }

        /// <summary>
        /// Reuses the shared cancellation source, swapping it for a new one first if a previous
        /// cancel already tripped it.
        /// </summary>
        public virtual Task<bool> StartDownloadUpdateTask(bool silent) {
            lock (this.syncRoot) {
                if (this.downloadCancellation.IsCancellationRequested) {
                    this.downloadCancellation = new CancellationTokenSource();
                }
            }

            return this.StartDownloadWithToken(silent, this.downloadCancellation.Token);
        }

        /// <summary>
        /// Fire-and-forget entry point; all failures are absorbed by RunSilentDownloadAsync because
        /// a caller cannot observe exceptions from an async void method.
        /// </summary>
        public async void StartAutoUpdate() {
            await this.RunSilentDownloadAsync(async () => {
                // Waits until the VPN reports Connected or Disconnected before downloading.
                await VpnStateExtensions.WhenAnyStateAsync(this.agentStateManager, new[] { VPNConnectionState.Connected, VPNConnectionState.Disconnected });
                return await this.StartDownloadUpdateTask(silent: true);
            });
        }

        /// <summary>
        /// Runs a silent download and, when it reports a ready package, tries a forced upgrade;
        /// cancellation and other errors are only traced, since retries come from the continuation
        /// in StartDownloadWithToken.
        /// </summary>
        private async Task RunSilentDownloadAsync(Func<Task<bool>> download) {
            try {
                if (await download()) {
                    await this.TryStartForcedUpgrade();
                }
            } catch (OperationCanceledException) {
                Log.Trace("Silent update download was cancelled");
            } catch (Exception ex) {
                Log.Trace(ex, "Silent update download did not complete, its continuation schedules the retry");
            }
        }

        /// <summary>
        /// Returns true when an update package is ready, false when no update is needed or the
        /// configuration is not loaded yet, and otherwise the running or joined download task.
        /// </summary>
        public Task<bool> StartDownloadWithToken(bool silent, CancellationToken cancelDownload) {
            Log.Trace("StartDownloadUpdateTaskWithCT() Start");
            Version getCurrentAppVersion = DorlaTor.Core.Utils.GetCurrentAppVersion;
            if (WebApi.AppConfig == null) {
                Log.Trace("Can't detect latest version, please login first if using CLI");
                return Task.FromResult(false);
            }

            Version latestAvailableVersion = new Version(WebApi.AppConfig.LatestVersion);
            lock (this.syncRoot) {
                // Nothing to do if the running version already satisfies the latest advertised
                // one.
                if (!VersionHelper.NeedUpdateTo(getCurrentAppVersion, latestAvailableVersion)) {
                    Log.Trace($"Version {getCurrentAppVersion} does not require update to {latestAvailableVersion}, skipping");
                    Log.Trace("StartDownloadUpdateTaskWithCT() Finish");
                    return Task.FromResult(false);
                }

                // Example: running 5.1, latest 5.2, DownloadedUpdateVersion 5.2 and update.zip
                // present gives an immediate true with no download; if the file is gone, execution
                // falls through and downloads again.
                if (!VersionHelper.NeedUpdateTo(this.state.DownloadedUpdateVersion, latestAvailableVersion)) {
                    if (this.fileSystem.FileExists(GetUpdateZipPath())) {
                        Log.Trace($"Version {latestAvailableVersion} is already downloaded, skipping");
                        Log.Trace("StartDownloadUpdateTaskWithCT() Finish");
                        return Task.FromResult(true);
                    }

                    Log.Warn($"Version {latestAvailableVersion} is marked as already downloaded, but install.msi is missing!");
                }

                if (this.downloadTask != null) {
                    Log.Trace("Already downloading, skipping duplicate task");
                    Log.Trace("StartDownloadUpdateTaskWithCT() Finish");
                    // Joins the running download but lets this caller stop waiting early: if its
                    // token fires first, the never-completing WaitForCancellation task ends
                    // cancelled and the unwrapped result is cancelled.
                    return Task.WhenAny(this.downloadTask, this.WaitForCancellation<bool>(cancelDownload)).Unwrap();
                }

                string url = WebApi.AppConfig.GetLinkAutoUpdate();
                // Assigned inside the lock, so a concurrent caller sees the task and joins it
                // rather than starting a second download.
                this.downloadTask = Task.Run(() => this.RunDownload(url, cancelDownload));
                // The retry continuation is skipped when the download task ends in the Canceled
                // state.
                this.downloadTask.ContinueWith(t => this.ScheduleRetryAsync(t, url, silent, latestAvailableVersion, cancelDownload), TaskContinuationOptions.NotOnCanceled);
                Log.Trace("StartDownloadUpdateTaskWithCT() Finish");
                return this.downloadTask;
            }
        }

        /// <summary>
        /// Body of the download task; returns true on success and rethrows on failure so the task
        /// faults and the retry continuation sees the exception.
        /// </summary>
        private bool RunDownload(string url, CancellationToken cancelDownload) {
            try {
                this.DownloadUpdate(url, cancelDownload);
            } catch {
                // A failed or cancelled download leaves a partial zip, which is removed so it is
                // not later taken for a complete package.
                this.DeleteDownloadedInstaller();
                throw;
            } finally {
                // Cleared under the lock so the next StartDownloadWithToken starts a fresh
                // download instead of joining this finished one.
                lock (this.syncRoot) {
                    this.downloadTask = null;
                }

                this.downloadProgress = 0;
                Log.Trace("Current Download Task finished");
            }

            return true;
        }

        /// <summary>
        /// Only silent downloads retry. A retry is due when the download faulted or the recorded
        /// downloaded version is still behind the target; a successful DownloadUpdate sets that
        /// version to the latest, which stops the chain.
        /// </summary>
        private async Task ScheduleRetryAsync(Task<bool> finishedDownload, string url, bool silent, Version latestAvailableVersion, CancellationToken cancelDownload) {
            if (!silent) {
                return;
            }

            bool retry = false;
            if (finishedDownload.Exception != null) {
                Log.Warn(finishedDownload.Exception, $"Failure when downloading update from address {url}: {finishedDownload.Exception.InnerException?.Message}, will retry in 10 minutes");
                retry = true;
            }

            // Also covers a download that finished but found update.zip missing, because
            // DownloadUpdate then leaves the recorded version unchanged.
            if (VersionHelper.NeedUpdateTo(this.state.DownloadedUpdateVersion, latestAvailableVersion)) {
                retry = true;
            }

            if (!retry) {
                return;
            }

            // The ten-minute wait honours the token; the restarted download adds its own
            // continuation, so retries repeat every ten minutes until a package is recorded or the
            // token is cancelled.
            await Task.Delay(new TimeSpan(0, 10, 0), cancelDownload);
            await this.RunSilentDownloadAsync(() => this.StartDownloadWithToken(silent: true, cancelDownload));
        }

        /// <summary>
        /// Errors are logged and swallowed so callers can always proceed; a successful delete also
        /// fires the watcher, which resets the recorded downloaded version.
        /// </summary>
        public Task DeleteDownloadedInstaller() {
            try {
                if (this.fileSystem.FileExists(GetUpdateZipPath())) {
                    this.fileSystem.DeleteFile(GetUpdateZipPath());
                }
            } catch (Exception ex) {
                Log.Error(ex, "Cannot remove update file " + GetUpdateZipPath());
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Order of preference: a pending downgrade, then the content.zip fallback, then a regular
        /// upgrade from update.zip; the first one that applies decides the result.
        /// </summary>
        public async Task<bool> PerformAutoUpdateIfRequired() {
            if (await this.PerformAutoDowngradeIfRequired()) {
                return true;
            }

            if (this.ShouldExecuteContentZipUpdate()) {
                return await this.ExecuteContentZipUpdate();
            }

            bool result = this.ShouldExecuteUpdate();
            if (result) {
                result = await this.ExecuteUpdater(false);
            }

            return result;
        }

        /// <summary>
        /// Acts only when automatic updates are enabled and the VPN connection is blocked by a
        /// forced upgrade.
        /// </summary>
        public async Task TryStartForcedUpgrade() {
            if (!(bool)(this.userSettingsProvider.GetCurrentUserProfile()?.AutomaticUpdates ?? (UserProfileSetting<bool>)false) || !this.agentStateManager.IsConnectBlockedByForcedUpgrade) {
                return;
            }

            // While a download is still running, the download's completion calls this method again
            // through RunSilentDownloadAsync, so returning here loses nothing.
            lock (this.syncRoot) {
                if (this.downloadTask != null) {
                    Log.Trace("Forced upgrade is pending, the update package is still downloading");
                    return;
                }
            }

            // A concurrent caller that finds the flag set returns immediately instead of waiting;
            // the finally block always resets it to 0.
            if (Interlocked.CompareExchange(ref this.forcedUpgradeRunning, 1, 0) != 0) {
                return;
            }

            try {
                try {
                    if (await this.PerformAutoUpdateIfRequired()) {
                        Log.Info("Forced upgrade is blocking the VPN, started the silent update without waiting");
                    } else {
                        Log.Trace("Forced upgrade is pending, no update package is ready to install yet");
                    }
                } catch (Exception ex) {
                    Log.Error(ex, "Failed to start the silent update for a forced upgrade");
                }
            } finally {
                Interlocked.Exchange(ref this.forcedUpgradeRunning, 0);
            }
        }

        /// <summary>
        /// Automatic variant: needs automatic updates enabled and only uses a package that is
        /// already staged, starting a background download when it is missing.
        /// </summary>
        public virtual Task<bool> PerformAutoDowngradeIfRequired() {
            return this.DowngradeIfRequiredAsync(userRequested: false);
        }

        /// <summary>
        /// Manual variant: downloads the staged package first if needed and waits for it before
        /// committing.
        /// </summary>
        public virtual Task<bool> StartManualDowngrade() {
            return this.DowngradeIfRequiredAsync(userRequested: true);
        }

        /// <summary>
        /// Checks the target from the web configuration, makes sure the staged package is present
        /// (downloading it for manual requests), then under a non-blocking lock checks the cap, any
        /// running updater or install and the in-progress flag, records the attempt and runs
        /// TriggerDowngrade on the thread pool.
        /// </summary>
        private async Task<bool> DowngradeIfRequiredAsync(bool userRequested) {
            if (WebApi.AppConfig == null) {
                return false;
            }

            if (!Version.TryParse(WebApi.AppConfig.LatestVersion, out Version target)) {
                Log.Warn("Downgrade: cannot parse latest version '" + WebApi.AppConfig.LatestVersion + "'");
                return false;
            }

            // Manual requests only need the version relation to allow a downgrade; automatic ones
            // also need the user's automatic updates setting.
            bool allowed = userRequested
                ? VersionHelper.CanDowngradeTo(DorlaTor.Core.Utils.GetCurrentAppVersion, target)
                : this.ShouldAutoDowngrade(DorlaTor.Core.Utils.GetCurrentAppVersion, target);
            if (!allowed) {
                return false;
            }

            string stagedZip = DowngradeConstants.GetStagedContentZipPath(this.GetTargetProductName(target));
            // Manual requests fetch the package before taking the commit lock, so the long
            // download does not hold syncRoot.
            if (userRequested && !this.fileSystem.FileExists(stagedZip)) {
                Task download;
                lock (this.syncRoot) {
                    // Another trigger already committed, so the manual caller is told the
                    // downgrade has started.
                    if (this.downgradeInProgress) {
                        Log.Info("Downgrade: already claimed by another trigger, reporting the manual request as started");
                        return true;
                    }

                    // Refuses up front when the attempt cap is reached or another updater or
                    // install is active, so no download is started for a downgrade that could not
                    // run.
                    if (this.DowngradeAttemptsExceeded(target) || this.IsUpdaterRunning() || this.IsInstallRunning()) {
                        Log.Info("Downgrade: manual request refused before download (capped or another install active)");
                        return false;
                    }

                    this.StartDowngradePackageDownload(target);
                    download = this.downgradeDownloadTask;
                }

                // StartDowngradePackageDownload leaves the task null when it refuses a non-https
                // URL.
                if (download == null) {
                    return false;
                }

                // The download task swallows non-cancellation failures, so success is judged by
                // whether the staged zip now exists.
                await download;
                if (!this.fileSystem.FileExists(stagedZip)) {
                    Log.Error("Downgrade: target package download failed; manual downgrade not started");
                    return false;
                }
            }

            // Zero-timeout attempt: if any other update activity holds the lock, this trigger
            // gives up instead of waiting.
            bool lockTaken = false;
            Monitor.TryEnter(this.syncRoot, 0, ref lockTaken);
            if (!lockTaken) {
                Log.Info("Downgrade: cannot obtain lock, another update activity is running");
                return false;
            }

            try {
                if (this.downgradeInProgress) {
                    // A manual caller is told the downgrade has started; an automatic caller gets
                    // false.
                    return userRequested;
                }

                if (this.DowngradeAttemptsExceeded(target)) {
                    return false;
                }

                if (this.IsUpdaterRunning()) {
                    Log.Info("Downgrade: updater process already running, skipping");
                    return false;
                }

                if (this.IsInstallRunning()) {
                    Log.Info("Downgrade: an install is already running (install lock held), skipping");
                    return false;
                }

                // Reached only by automatic triggers without a staged package: the download is
                // started and, once done, TryStartForcedUpgrade comes back through this path.
                if (!this.fileSystem.FileExists(stagedZip)) {
                    this.StartDowngradePackageDownload(target);
                    return false;
                }

                // Both set under the lock before it is released, so a second trigger sees the flag
                // and the attempt is counted even if the downgrade later fails.
                this.downgradeInProgress = true;
                this.RecordDowngradeAttempt(target);
            } finally {
                Monitor.Exit(this.syncRoot);
            }

            // The outcome of TriggerDowngrade becomes the result.
            return await Task.Run(() => this.TriggerDowngrade(stagedZip, target));
        }

        /// <summary>
        /// Runs the steps in order (verify the staged package, back up configuration, stage the
        /// resume binaries, start the uninstall); any failing step reports a DOWNGRADE_FAILED event
        /// with its reason and deletes the staged files, and the in-progress flag is always cleared
        /// on return.
        /// </summary>
        private bool TriggerDowngrade(string stagedZip, Version target) {
            string productName = this.GetTargetProductName(target);
            try {
                this.EnsureDowngradeWorkingDirectory(productName);
                if (!this.VerifyStagedPackage(stagedZip, target, productName)) {
                    Log.Error("Downgrade: staged package failed verification; staying on the current version");
                    this.ReportDowngradeFailure("verification");
                    this.CleanupStagedFiles(productName);
                    return false;
                }

                if (!this.BackupConfig(target, productName)) {
                    this.ReportDowngradeFailure("backup");
                    this.CleanupStagedFiles(productName);
                    return false;
                }

                if (!this.StageResumeBinaries(productName)) {
                    this.ReportDowngradeFailure("install");
                    this.CleanupStagedFiles(productName);
                    return false;
                }

                this.LaunchDowngradeUninstall(productName);
                return true;
            } catch (Exception ex) {
                Log.Error(ex, "Downgrade: unexpected failure during trigger");
                // An unexpected exception is reported as a started-then-failed pair, matching
                // ReportDowngradeFailure, but with the exception message and stack instead of a
                // reason.
                this.eventReporter.ReportEvent(ReportingEvent.BuildEvent("Downgrade", "DOWNGRADE_STARTED"));
                this.eventReporter.ReportEvent(ReportingEvent.BuildEvent("Downgrade", "DOWNGRADE_FAILED").WithErrorAndCallStack(string.Empty, ex.Message, ex.StackTrace, null));
                lock (this.syncRoot) {
                    this.DeleteDowngradeResults();
                }

                this.CleanupStagedFiles(productName);
                return false;
            } finally {
                // Cleared even after a successful launch, since the uninstall continues in a
                // separate process.
                lock (this.syncRoot) {
                    this.downgradeInProgress = false;
                }
            }
        }

        /// <summary>
        /// Extracts update.zip, verifies the extracted updater's signature and version, checks disk
        /// space, then starts the extracted updater; returns true when the updater was started or
        /// the lock was already held by another activity.
        /// </summary>
        public virtual Task<bool> ExecuteUpdater(bool isForced = false) {
            this.eventReporter.ReportEvent(ReportingEvent.BuildEvent("Upgrade", "UPGRADE_STARTED"));
            Log.Info("Starting ExecuteUpdater");
            bool lockTaken = false;
            // UPGRADE_STARTED has already been reported before this point, even when the lock
            // turns out to be held elsewhere.
            Monitor.TryEnter(this.syncRoot, 0, ref lockTaken);
            if (!lockTaken) {
                Log.Info("ExecuteUpdater cannot obtain lock");
                return Task.FromResult(true);
            }

            try {
                if (this.downgradeInProgress) {
                    Log.Info("A downgrade is in progress, cancelling ExecuteUpdater");
                    return Task.FromResult(false);
                }

                if (this.IsUpdaterRunning()) {
                    Log.Info("Updater process is already running, cancelling ExecuteUpdater");
                    return Task.FromResult(false);
                }

                if (!this.fileSystem.FileExists(GetUpdateZipPath())) {
                    Log.Error("Zip file with updates not found");
                    this.eventReporter.ReportEvent(ReportingEvent.BuildEvent("Upgrade", "UPGRADE_FAILED").WithError("", "Zip file with updates not found"));
                    return Task.FromResult(false);
                }

                // A null result means extraction threw; it is handled like an empty package.
                string[] extractedFiles = this.UnzipUpdate(GetUpdateZipPath());
                if (extractedFiles == null || extractedFiles.Length == 0) {
                    Log.Error("No files found to upgrade after zip extract");
                    this.eventReporter.ReportEvent(ReportingEvent.BuildEvent("Upgrade", "UPGRADE_FAILED").WithError("", "No files found to upgrade after zip extract"));
                    return Task.FromResult(false);
                }

                // The advertised latest version is both the expected file version of the extracted
                // updater and the version passed to it.
                string vpnVersionExecutable = WebApi.AppConfig?.LatestVersion;
                UpdaterParams updaterParams = new UpdaterParams {
                    CallType = UpdaterCallType.Upgrade,
                    NewVersion = vpnVersionExecutable,
                    ProductName = DorlaTorProcess.ProductName,
                    ZipFile = GetUpdateZipPath(),
                    InstallationDirectory = DorlaTorProcess.ExeDir,
                    IsManualUpdate = isForced,
                    Files = extractedFiles
                };
                if (!this.VerifyUpdateFiles(vpnVersionExecutable)) {
                    Log.Error("There are errors during files verification");
                    this.eventReporter.ReportEvent(ReportingEvent.BuildEvent("Upgrade", "UPGRADE_FAILED").WithError("", "There are errors during files verification"));
                    // Drop the package that failed verification so it is downloaded again.
                    Log.Info("Discarding the staged update package after verification failure so it can be re-downloaded");
                    // Resetting the recorded version to 0.0 makes NeedUpdateTo from it to the
                    // latest version true, so the next StartDownloadWithToken downloads the
                    // package again.
                    this.DeleteDownloadedInstaller();
                    this.SetDownloadedUpdateVersion(new Version());
                    return Task.FromResult(false);
                }

                Log.Info("Signatures and versions verification passed");
                ulong availableSpace = 0;
                ulong totalSpaceRequired = 0;
                // Disk space is checked against the list of extracted files before the updater is
                // started.
                if (!DorlaTor.Core.Updater.UpdaterHelper.IsDiskSpaceEnough(out availableSpace, out totalSpaceRequired, extractedFiles)) {
                    Log.Warn($"No disk space available for upgrade. Available: {availableSpace} required: {totalSpaceRequired}");
                    this.eventReporter.ReportEvent(ReportingEvent.BuildEvent("Upgrade", "UPGRADE_FAILED").WithError("", $"No disk space available for upgrade. Available: {availableSpace} required: {totalSpaceRequired}"));
                    return Task.FromResult(false);
                }

                // The lock is released by the finally block only after the updater process has
                // been started.
                this.StartUpdaterProcess(updaterParams);
                return Task.FromResult(true);
            } catch (Exception ex) {
                Log.Warn(ex, "Cannot execute update");
                this.eventReporter.ReportEvent(ReportingEvent.BuildEvent("Upgrade", "UPGRADE_FAILED").WithErrorAndCallStack(string.Empty, ex.Message, ex.StackTrace, null));
                Log.Error(ex, "Update failed with exception");
                return Task.FromResult(false);
            } finally {
                Monitor.Exit(this.syncRoot);
            }
        }

        /// <summary>
        /// Stores the result first so that, if no user profile exists yet, ReportUpgradeResult can
        /// report it later at session start.
        /// </summary>
        public Task OnUpgradeCompleted(bool isSucceed) {
            this.upgradeSucceeded = new bool?(isSucceed);
            this.ReportUpgradeResult();
            return Task.CompletedTask;
        }

        private bool IsUpdaterRunning() {
            return DorlaTorProcess.IsUpdaterRunning();
        }

        /// <summary>
        /// Extracts every non-directory entry into the extracted update folder, overwriting
        /// existing files, and returns their archive paths with forward slashes turned into
        /// backslashes, for example "bin/app.dll" becomes "bin\app.dll"; returns null when anything
        /// throws.
        /// </summary>
        protected string[] UnzipUpdate(string zipFilePath) {
            Log.Info(LogIdentity.Update(1) + "Unzipping update");
            try {
                this.fileSystem.SetReadOnlyFlag(GetExtractedUpdateDirectory(), true);
                List<string> extractedFiles = new List<string>();
                using (IArchive archive = ArchiveFactory.Open(zipFilePath, null)) {
                    foreach (IArchiveEntry entry in archive.Entries.Where(e => !e.IsDirectory)) {
                        entry.WriteToDirectory(GetExtractedUpdateDirectory(), new ExtractionOptions {
                            ExtractFullPath = true,
                            Overwrite = true
                        });
                        // The key is the path inside the archive, not the path on disk.
                        extractedFiles.Add(entry.Key.Replace('/', '\\'));
                    }
                }

                // Drops any remaining key that ends with a separator, so only file paths reach the
                // updater and the disk space check.
                return extractedFiles.Where(file => !file.EndsWith("\\")).ToArray();
            } catch (Exception ex) {
                Log.Error(ex, "Unexpected error during extracting zip");
                return null;
            }
        }

        /// <summary>
        /// Only the extracted updater is checked: its certificate must match the publisher recorded
        /// for either the installed updater or the installed service, and its file version must
        /// equal the expected version string exactly.
        /// </summary>
        protected bool VerifyUpdateFiles(string vpnVersionExecutable) {
            Log.Info(LogIdentity.Update(2) + "Verifying update");
            try {
                string extractedUpdaterExePath = DorlaTorProcess.GetExtractedUpdaterExePath();
                FileToValidate serviceRecord = FilesToValidateInitializer.GetFilesToValidate().FirstOrDefault((FileToValidate file) => file.FileName == DorlaTorProcess.ServiceExePath);
                if (serviceRecord == null) {
                    throw new Exception("Missing service file validation record");
                }

                FileToValidate updaterRecord = FilesToValidateInitializer.GetFilesToValidate().FirstOrDefault((FileToValidate file) => file.FileName == DorlaTorProcess.UpdaterExePath);
                if (updaterRecord == null) {
                    throw new Exception("Missing updater file validation record");
                }

                // No certificate hash is supplied, so only the IssuedTo publisher from the
                // manifest record is checked.
                FileToValidate updaterPublisherCheck = new FileToValidate {
                    FileName = extractedUpdaterExePath,
                    CertificateHash = null,
                    IssuedTo = updaterRecord.IssuedTo
                };
                FileToValidate servicePublisherCheck = new FileToValidate {
                    FileName = extractedUpdaterExePath,
                    CertificateHash = null,
                    IssuedTo = serviceRecord.IssuedTo
                };
                // The check fails only when both publisher records reject the file; matching
                // either one is enough.
                if (!FileIntegrityValidation.CertificateIsValid(updaterPublisherCheck, out string updaterPublisherStatus) && !FileIntegrityValidation.CertificateIsValid(servicePublisherCheck, out string servicePublisherStatus)) {
                    string fileName = Path.GetFileName(extractedUpdaterExePath);
                    Log.Error($"Upgrade validation error for file {fileName}: {updaterPublisherStatus} {servicePublisherStatus}");
                    return false;
                }

                string fileVersion = FileVersionInfo.GetVersionInfo(extractedUpdaterExePath).FileVersion;
                if (fileVersion != vpnVersionExecutable) {
                    string fileName = Path.GetFileName(extractedUpdaterExePath);
                    Log.Error($"Version check error for file {fileName}: version {fileVersion}, but expected {vpnVersionExecutable}");
                    return false;
                }
            } catch (Exception ex) {
                Log.Error(ex, "Unexpected error during files verification");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Counts the attempt, writes the parameters to callargs.json in the extracted folder, and
        /// starts the extracted updater with "/update:" and that path; throws when the updater file
        /// is missing or the process cannot start.
        /// </summary>
        private void StartUpdaterProcess(UpdaterParams updaterParams) {
            Log.Info($"{LogIdentity.Update(3)}Starting update");
            // A new target version restarts the count at 1; a repeat attempt at the same version
            // adds one. Example: attempting 5.2 twice in a row leaves UpdateAttemptsCount at 2.
            if (this.state.AttemptedUpdateVersion != this.state.DownloadedUpdateVersion) {
                this.state.AttemptedUpdateVersion = this.state.DownloadedUpdateVersion;
                this.state.UpdateAttemptsCount = 1;
            } else {
                this.state.UpdateAttemptsCount++;
            }

            this.stateStorage.Save(this.state);
            Log.Info($"Attempt {this.state.UpdateAttemptsCount} to install update {this.state.AttemptedUpdateVersion}");
            Log.Info("Starting updater process");
            string extractedUpdaterExePath = DorlaTorProcess.GetExtractedUpdaterExePath();
            if (!this.fileSystem.FileExists(extractedUpdaterExePath)) {
                throw new FileNotFoundException("Updater executable not found", extractedUpdaterExePath);
            }

            // The updater receives its parameters through this file rather than on the command
            // line.
            string serializedParams = JsonConvert.SerializeObject(updaterParams);
            string callArgsPath = Path.Combine(GetExtractedUpdateDirectory(), "callargs.json");
            this.fileSystem.CopyFile(callArgsPath, serializedParams);
            object[] args = new object[1] {
                "/update:" + callArgsPath
            };
            ProcessExecutionDetails executionDetails = default(ProcessExecutionDetails);
            // Throws rather than returning false, so ExecuteUpdater's catch reports
            // UPGRADE_FAILED.
            if (!ProcessExtensions.TryExecute(extractedUpdaterExePath, args, ref executionDetails, null, false, false, null, true, int.MaxValue, 1, false)) {
                throw new Exception("Cannot start updater process");
            }
        }

        /// <summary>
        /// Reports success only once, and only when a user profile exists; a failure result is
        /// never reported here and stays stored.
        /// </summary>
        private void ReportUpgradeResult() {
            if (this.upgradeSucceeded != true || this.eventReporter.GetUserProfile() == null) {
                return;
            }

            this.eventReporter.ReportEvent(ReportingEvent.BuildEvent("Upgrade", "UPGRADE_SUCCEED"));
            this.upgradeSucceeded = null;
        }

        /// <summary>
        /// Sends the started and failed events together, then removes any result files under the
        /// lock so a stale result is not reported at the next session start.
        /// </summary>
        private void ReportDowngradeFailure(string reason) {
            this.eventReporter.ReportEvent(ReportingEvent.BuildEvent("Downgrade", "DOWNGRADE_STARTED"));
            this.eventReporter.ReportEvent(ReportingEvent.BuildEvent("Downgrade", "DOWNGRADE_FAILED").WithContextParam("reason", reason));
            lock (this.syncRoot) {
                this.DeleteDowngradeResults();
            }
        }

        /// <summary>
        /// Reports the downgrade outcome left by the previous version. The first result
        /// file found is consumed; rebranding migration results are only logged.
        /// </summary>
        private void ReportDowngradeResult() {
            if (this.eventReporter.GetUserProfile() == null) {
                return;
            }

            DowngradeResult downgradeResult = null;
            lock (this.syncRoot) {
                // Result files are looked up by product name in GetProductNames order; the first
                // one found is deleted under the lock before reporting, so it is reported only
                // once.
                foreach (string downgradeResultPath in this.GetProductNames()) {
                    downgradeResult = DowngradeResult.Read(downgradeResultPath);
                    if (downgradeResult != null) {
                        DowngradeResult.Delete(downgradeResultPath);
                        break;
                    }
                }

                if (downgradeResult == null) {
                    return;
                }
            }

            // Results of kind "rebranding" are only logged and never sent as downgrade events.
            if (downgradeResult.Kind == "rebranding") {
                Log.Info($"Rebranding migration result: succeeded={downgradeResult.Succeeded} reason={downgradeResult.Reason} " +
                    $"dataRootsRelocated={downgradeResult.DataRootsRelocated} unrestorable={downgradeResult.UnrestorableFields.Count}");
                return;
            }

            this.eventReporter.ReportEvent(ReportingEvent.BuildEvent("Downgrade", "DOWNGRADE_STARTED"));
            this.eventReporter.ReportEvent(AgentUpdatesService.BuildDowngradeResultEvent(downgradeResult));
        }

        /// <summary>
        /// Success carries the unrestorable fields; failure also carries the reason, with null
        /// turned into an empty string.
        /// </summary>
        private static ReportingEvent BuildDowngradeResultEvent(DowngradeResult downgradeResult) {
            if (downgradeResult.Succeeded) {
                return ReportingEvent.BuildEvent("Downgrade", "DOWNGRADE_SUCCEEDED").WithContextParam("unrestorableFields", downgradeResult.UnrestorableFields);
            }

            return ReportingEvent.BuildEvent("Downgrade", "DOWNGRADE_FAILED")
                .WithContextParam("reason", downgradeResult.Reason ?? string.Empty)
                .WithContextParam("unrestorableFields", downgradeResult.UnrestorableFields);
        }

        /// <summary>
        /// Deletes the leftover extracted updater before a new install, retrying up to five times
        /// one second apart; returns true if it is already gone, false if another activity holds
        /// the lock or every attempt fails.
        /// </summary>
        protected bool RemoveUpdaterExecutable() {
            string extractedUpdaterExePath = DorlaTorProcess.GetExtractedUpdaterExePath();
            if (!this.fileSystem.FileExists(extractedUpdaterExePath)) {
                return true;
            }

            bool lockTaken = false;
            // Zero-timeout lock, so updater removal never waits behind a running update activity.
            Monitor.TryEnter(this.syncRoot, 0, ref lockTaken);
            if (!lockTaken) {
                Log.Info("Cannot remove " + extractedUpdaterExePath + ", other update activity is running...");
                return false;
            }

            try {
                Log.Info("Removing " + extractedUpdaterExePath + "...");
                // Decremented before each try: the fifth failure sees 0 and gives up, after at
                // most four one-second sleeps, all while still holding the lock.
                int attemptsLeft = 5;
                while (true) {
                    attemptsLeft--;
                    try {
                        this.fileSystem.DeleteFile(extractedUpdaterExePath);
                        Log.Info(extractedUpdaterExePath + " removed");
                        return true;
                    } catch (Exception ex) {
                        if (attemptsLeft == 0) {
                            Log.Warn(ex, "Cannot remove updater executable");
                            return false;
                        }

                        Thread.Sleep(1000);
                    }
                }
            } finally {
                Monitor.Exit(this.syncRoot);
            }
        }

        /// <summary>
        /// Cancels both the update and the downgrade downloads and waits up to 30 seconds for each.
        /// </summary>
        public Task CancelDownloadUpdateTask() {
            Log.Trace("CancelDownloadUpdateTask() Start");
            Task<bool> updateDownload = null;
            Task downgradeDownload = null;
            lock (this.syncRoot) {
                if (!this.downloadCancellation.IsCancellationRequested) {
                    this.downloadCancellation.Cancel();
                }

                if (!this.downgradeDownloadCancellation.IsCancellationRequested) {
                    this.downgradeDownloadCancellation.Cancel();
                }

                updateDownload = this.downloadTask;
                downgradeDownload = this.downgradeDownloadTask;
            }

            // The waits happen outside the lock because both download tasks take syncRoot in their
            // finally blocks; waiting while holding it could block until the timeout.
            if (updateDownload != null) {
                try {
                    if (!updateDownload.Wait(30000)) {
                        Log.Warn("Update download did not stop within the cancel timeout");
                    }
                } catch (AggregateException ex) when (ex.InnerException is OperationCanceledException) {
                    Log.Trace("Canceled!!!");
                }
            }

            if (downgradeDownload != null) {
                try {
                    if (!downgradeDownload.Wait(30000)) {
                        Log.Warn("Downgrade download did not stop within the cancel timeout");
                    }
                } catch (AggregateException ex) when (ex.InnerException is OperationCanceledException) {
                    Log.Trace("Downgrade download canceled");
                }
            }

            Log.Trace("CancelDownloadUpdateTask() Finish");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Streams the package into update.zip with up to three attempts five seconds apart,
        /// broadcasting progress; on success it records the advertised version and removes
        /// content.zip. Cancellation is not retried and propagates out.
        /// </summary>
        private void DownloadUpdate(string url, CancellationToken cancelDownload) {
            int retriesLeft = 3;
            Log.Trace("DownloadTaskBody() Start");
            while (retriesLeft > 0) {
                try {
                    Log.Trace($"Downloading {url} to {GetUpdateZipPath()}, retries left = {retriesLeft}");
                    HttpWebRequest request = this.httpClient.CreateRequest(url);
                    this.httpClient.WriteRequestBody(request, "GET");
                    using (HttpWebResponse response = this.httpClient.GetResponse(request)) {
                        long contentLength = response.ContentLength;
                        using (FileStream fileStream = new FileStream(GetUpdateZipPath(), FileMode.Create))
                        using (Stream responseStream = response.GetResponseStream()) {
                            // The body is copied in chunks of up to 100000 bytes, checking for
                            // cancellation after each read.
                            byte[] buffer = new byte[100000];
                            int bytesRead;
                            long totalRead = 0L;
                            while ((bytesRead = responseStream.Read(buffer, 0, buffer.Length)) > 0) {
                                cancelDownload.ThrowIfCancellationRequested();
                                fileStream.Write(buffer, 0, bytesRead);
                                totalRead += bytesRead;
                                // Example: 50000 of 200000 bytes read gives 25; only a value above
                                // the last broadcast one is sent, so each percentage goes out at
                                // most once.
                                short progress = (short)(totalRead * 100d / contentLength);
                                if (progress > this.downloadProgress) {
                                    this.downloadProgress = progress;
                                    this.callInvoker.BroadcastCallback(typeof(IAgentUpdatesCallback), "OnDowloadProgress", progress);
                                }
                            }
                        }
                    }
                } catch (Exception ex) when (ex is not OperationCanceledException) {
                    retriesLeft--;
                    if (retriesLeft == 0) {
                        Log.Error(ex, "Error downloading update");
                        throw;
                    }

                    Thread.Sleep(5000);
                    continue;
                }

                break;
            }

            // The recorded version is only set when the file is present, so the retry continuation
            // treats a missing file as a package still to be fetched.
            if (!this.fileSystem.FileExists(GetUpdateZipPath())) {
                Log.Warn("Weird! Downloaded file " + GetUpdateZipPath() + " is missing!");
            } else {
                this.SetDownloadedUpdateVersion(new Version(WebApi.AppConfig.LatestVersion));
                // Once a full update package is in place, the content.zip fallback is removed so
                // it is not installed instead.
                this.DeleteContentZip();
            }

            Log.Trace("DownloadTaskBody() Finish");
        }

        /// <summary>
        /// True only when the leftover extracted updater could be removed, the configuration
        /// advertises a newer version, update.zip exists and automatic updates are on.
        /// </summary>
        private bool ShouldExecuteUpdate() {
            if (!this.RemoveUpdaterExecutable()) {
                return false;
            }

            if (WebApi.AppConfig == null || !VersionHelper.NeedUpdateTo(DorlaTor.Core.Utils.GetCurrentAppVersion, new Version(WebApi.AppConfig.LatestVersion))) {
                return false;
            }

            // With no package yet and automatic updates on, a silent download is started and this
            // check reports nothing to install for now.
            if (!this.fileSystem.FileExists(GetUpdateZipPath())) {
                if ((bool)this.userSettingsProvider.GetCurrentUserProfile().AutomaticUpdates) {
                    this.StartAutoUpdate();
                }

                return false;
            }

            return (bool)(this.userSettingsProvider.GetCurrentUserProfile()?.AutomaticUpdates ?? (UserProfileSetting<bool>)false);
        }

        /// <summary>
        /// The fallback applies only when content.zip exists, no downgrade is pending or recorded
        /// for the installed product, and the leftover extracted updater could be removed.
        /// </summary>
        private bool ShouldExecuteContentZipUpdate() {
            if (!this.fileSystem.FileExists(GetContentZipPath())) {
                return false;
            }

            if (this.IsDowngradePending() || DowngradeState.Read(DorlaTorProcess.ProductName) != null) {
                return false;
            }

            if (!this.RemoveUpdaterExecutable()) {
                return false;
            }

            Log.Info("content.zip detected in install folder, will attempt fallback update");
            return true;
        }

        /// <summary>
        /// Extracts content.zip, verifies the installed updater's signature and disk space, then
        /// starts the installed updater; uses the same zero-timeout lock and the same refusals as
        /// ExecuteUpdater.
        /// </summary>
        private Task<bool> ExecuteContentZipUpdate() {
            Log.Info("Starting ExecuteContentZipUpdate");
            bool lockTaken = false;
            Monitor.TryEnter(this.syncRoot, 0, ref lockTaken);
            if (!lockTaken) {
                Log.Info("ExecuteContentZipUpdate cannot obtain lock");
                return Task.FromResult(false);
            }

            try {
                if (this.downgradeInProgress) {
                    Log.Info("A downgrade is in progress, cancelling content.zip update");
                    return Task.FromResult(false);
                }

                if (this.IsUpdaterRunning()) {
                    Log.Info("Updater process is already running, cancelling content.zip update");
                    return Task.FromResult(false);
                }

                string contentZipPath = GetContentZipPath();
                string[] extractedFiles = this.UnzipUpdate(contentZipPath);
                if (extractedFiles == null || extractedFiles.Length == 0) {
                    Log.Error("No files found after extracting content.zip");
                    return Task.FromResult(false);
                }

                // Unlike the regular upgrade, the installed updater runs this update, so its
                // signature is checked rather than the extracted one.
                if (!this.VerifyInstalledUpdater()) {
                    Log.Error("Installed updater signature verification failed");
                    return Task.FromResult(false);
                }

                // The installed updater's own file version is passed as the new version, since no
                // advertised version is involved in this path.
                string updaterVersion = FileVersionInfo.GetVersionInfo(DorlaTorProcess.UpdaterExePath).FileVersion;

                ulong freeOrTotal = 0;
                ulong totalSpaceRequired = 0;
                if (!DorlaTor.Core.Updater.UpdaterHelper.IsDiskSpaceEnough(out freeOrTotal, out totalSpaceRequired, extractedFiles)) {
                    Log.Warn($"No disk space for content.zip update. Available: {freeOrTotal} required: {totalSpaceRequired}");
                    return Task.FromResult(false);
                }

                UpdaterParams updaterParams = new UpdaterParams {
                    CallType = UpdaterCallType.Upgrade,
                    NewVersion = updaterVersion,
                    ProductName = DorlaTorProcess.ProductName,
                    ZipFile = contentZipPath,
                    InstallationDirectory = DorlaTorProcess.ExeDir,
                    Files = extractedFiles
                };
                this.StartInstalledUpdater(updaterParams);
                return Task.FromResult(true);
            } catch (Exception ex) {
                Log.Warn(ex, "Cannot execute content.zip update");
                return Task.FromResult(false);
            } finally {
                Monitor.Exit(this.syncRoot);
            }
        }

        /// <summary>
        /// Writes callargs.json to the extracted folder like StartUpdaterProcess, but starts the
        /// updater already installed; it does not change the attempt counters.
        /// </summary>
        private void StartInstalledUpdater(UpdaterParams updaterParams) {
            Log.Info("Starting installed updater for content.zip update");
            string serializedParams = JsonConvert.SerializeObject(updaterParams);
            string callArgsPath = Path.Combine(GetExtractedUpdateDirectory(), "callargs.json");
            this.fileSystem.CopyFile(callArgsPath, serializedParams);
            string updaterExePath = DorlaTorProcess.UpdaterExePath;
            object[] args = new object[1] {
                "/update:" + callArgsPath
            };
            ProcessExecutionDetails executionDetails = default(ProcessExecutionDetails);
            if (!ProcessExtensions.TryExecute(updaterExePath, args, ref executionDetails, null, false, false, null, true, int.MaxValue, 1, false)) {
                throw new Exception("Cannot start installed updater process for content.zip update");
            }
        }

        /// <summary>
        /// Same publisher rule as VerifyUpdateFiles, applied to the installed updater: matching
        /// either the updater or the service record is enough; no version is checked.
        /// </summary>
        private bool VerifyInstalledUpdater() {
            Log.Info("Verifying installed updater signature");
            try {
                string updaterExePath = DorlaTorProcess.UpdaterExePath;
                FileToValidate serviceRecord = FilesToValidateInitializer.GetFilesToValidate().FirstOrDefault((FileToValidate file) => file.FileName == DorlaTorProcess.ServiceExePath);
                if (serviceRecord == null) {
                    throw new Exception("Missing service file validation record");
                }

                FileToValidate updaterRecord = FilesToValidateInitializer.GetFilesToValidate().FirstOrDefault((FileToValidate file) => file.FileName == DorlaTorProcess.UpdaterExePath);
                if (updaterRecord == null) {
                    throw new Exception("Missing updater file validation record");
                }

                FileToValidate updaterPublisherCheck = new FileToValidate {
                    FileName = updaterExePath,
                    CertificateHash = null,
                    IssuedTo = updaterRecord.IssuedTo
                };
                FileToValidate servicePublisherCheck = new FileToValidate {
                    FileName = updaterExePath,
                    CertificateHash = null,
                    IssuedTo = serviceRecord.IssuedTo
                };
                if (!FileIntegrityValidation.CertificateIsValid(updaterPublisherCheck, out string updaterPublisherStatus) && !FileIntegrityValidation.CertificateIsValid(servicePublisherCheck, out string servicePublisherStatus)) {
                    Log.Error("Installed updater signature verification error: " + updaterPublisherStatus + " " + servicePublisherStatus);
                    return false;
                }

                Log.Info("Installed updater signature verification passed");
                return true;
            } catch (Exception ex) {
                Log.Error(ex, "Unexpected error verifying installed updater");
                return false;
            }
        }

        /// <summary>
        /// Called after a successful update.zip download; failures are logged and ignored.
        /// </summary>
        private void DeleteContentZip() {
            try {
                string contentZipPath = AgentUpdatesService.GetContentZipPath();
                if (this.fileSystem.FileExists(contentZipPath)) {
                    this.fileSystem.DeleteFile(contentZipPath);
                    Log.Info("Deleted content.zip after successful update.zip download");
                }
            } catch (Exception ex) {
                Log.Warn(ex, "Cannot delete content.zip: " + GetContentZipPath());
            }
        }

        /// <summary>
        /// False when the configuration is missing or its latest version cannot be parsed;
        /// otherwise the automatic downgrade rule decides.
        /// </summary>
        private bool IsDowngradePending() {
            if (WebApi.AppConfig == null || !Version.TryParse(WebApi.AppConfig.LatestVersion, out Version latestVersion)) {
                return false;
            }

            return this.ShouldAutoDowngrade(DorlaTor.Core.Utils.GetCurrentAppVersion, latestVersion);
        }

        /// <summary>
        /// A missing user profile counts as automatic updates being off.
        /// </summary>
        private bool ShouldAutoDowngrade(Version installedVersion, Version targetVersion) {
            return (bool)(this.userSettingsProvider.GetCurrentUserProfile()?.AutomaticUpdates ?? (UserProfileSetting<bool>)false) && VersionHelper.CanDowngradeTo(installedVersion, targetVersion);
        }

        /// <summary>
        /// True while another install is in progress, that is while the global
        /// "_ZenroraInstallRunning" mutex exists.
        /// </summary>
        private bool IsInstallRunning() {
            try {
                if (Mutex.TryOpenExisting("Global\\_ZenroraInstallRunning", out Mutex mutex)) {
                    mutex.Dispose();
                    return true;
                }

                return false;
            } catch (Exception ex) {
                // An error while probing is treated as an install in progress, so downgrades are
                // refused rather than risked.
                Log.Warn(ex, "Downgrade: failed to probe the install lock; assuming an install is running");
                return true;
            }
        }

        /// <summary>
        /// True when the persisted counter reached the cap for the same target version.
        /// </summary>
        private bool DowngradeAttemptsExceeded(Version target) {
            // Example: recorded target 4.1 with count 3 and a new target 4.1 gives true; a new
            // target 4.0 gives false, because a new target starts its own count.
            if (this.state.AttemptedDowngradeVersion == target && this.state.DowngradeAttemptsCount >= 3) {
                Log.Warn($"Downgrade to {target} exceeded {3} attempts; not retrying");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same counting rule as StartUpdaterProcess: a new target starts at 1, a repeat adds one,
        /// and the state is saved right away.
        /// </summary>
        private void RecordDowngradeAttempt(Version target) {
            if (this.state.AttemptedDowngradeVersion != target) {
                this.state.AttemptedDowngradeVersion = target;
                this.state.DowngradeAttemptsCount = 1;
            } else {
                this.state.DowngradeAttemptsCount++;
            }

            this.stateStorage.Save(this.state);
            Log.Info($"Downgrade attempt {this.state.DowngradeAttemptsCount} to {target}");
        }

        /// <summary>
        /// Fetches and stages the target content.zip in the background; once it is
        /// downloaded, a forced upgrade check is started.
        /// </summary>
        private void StartDowngradePackageDownload(Version target) {
            // Both callers hold syncRoot here, so this check cannot race another start.
            if (this.downgradeDownloadTask != null) {
                Log.Trace("Downgrade: target download already in progress");
                return;
            }

            string url = WebApi.AppConfig.GetLinkAutoUpdate();
            if (!AgentUpdatesService.IsHttpsUrl(url)) {
                Log.Error("Downgrade: refusing to download the target package over a non-https URL");
                return;
            }

            string productName = this.GetTargetProductName(target);
            string stagedZip = DowngradeConstants.GetStagedContentZipPath(productName);
            // The previous source is disposed and replaced, so CancelDownloadUpdateTask always
            // cancels the source of the latest download.
            this.downgradeDownloadCancellation?.Dispose();
            this.downgradeDownloadCancellation = new CancellationTokenSource();
            CancellationToken token = this.downgradeDownloadCancellation.Token;
            Log.Info($"Downgrade: starting background download of target {target}");
            this.downgradeDownloadTask = Task.Run(() => this.RunDowngradePackageDownload(url, stagedZip, productName, token));
        }

        /// <summary>
        /// Runs the download and, on any failure other than cancellation, deletes the staged zip;
        /// the task field is cleared under the lock in every case.
        /// </summary>
        private void RunDowngradePackageDownload(string url, string stagedZip, string productName, CancellationToken token) {
            bool downloaded = false;
            try {
                this.DownloadDowngradePackage(url, stagedZip, productName, token);
                downloaded = true;
            } catch (Exception exception) when (exception is not OperationCanceledException) {
                Log.Error(exception, "Downgrade: target package download failed");
                this.TryDeleteFile(stagedZip);
            } finally {
                lock (this.syncRoot) {
                    this.downgradeDownloadTask = null;
                }
            }

            // After a completed download, the forced upgrade check runs again so the automatic
            // downgrade path can pick up the staged package.
            if (downloaded) {
                Task.Run(() => this.TryStartForcedUpgrade());
            }
        }

        /// <summary>
        /// Creates the product's working directory before downloading into it.
        /// </summary>
        protected virtual void DownloadDowngradePackage(string url, string dest, string productName, CancellationToken token) {
            DowngradeConstants.EnsureWorkingDirectory(productName);
            this.DownloadFile(url, dest, token);
        }

        /// <summary>
        /// The downgrade package must never be fetched over plain http.
        /// </summary>
        private static bool IsHttpsUrl(string url) {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.Scheme == Uri.UriSchemeHttps;
        }

        /// <summary>
        /// Downloads to a temporary ".download" file and moves it over the destination only when
        /// complete, so the destination only ever holds a whole package; up to three attempts five
        /// seconds apart, and the temporary file is always deleted afterwards.
        /// </summary>
        private void DownloadFile(string url, string dest, CancellationToken token) {
            // Example: a destination "target.zip" is written first as "target.zip.download".
            string partialDownloadPath = dest + ".download";
            try {
                int retriesLeft = 3;
                while (retriesLeft > 0) {
                    try {
                        HttpWebRequest request = this.httpClient.CreateRequest(url);
                        this.httpClient.WriteRequestBody(request, "GET");
                        // Cancellation aborts the request itself, so a blocked read or response
                        // wait ends promptly instead of waiting for the next chunk.
                        using (token.Register(request.Abort)) {
                            using (HttpWebResponse response = this.httpClient.GetResponse(request)) {
                                // The https rule is rechecked on the final URI, so a redirect to
                                // another scheme fails the attempt.
                                if (response.ResponseUri != null && response.ResponseUri.Scheme != Uri.UriSchemeHttps) {
                                    throw new InvalidOperationException("Downgrade: refusing a target package served over a non-https URL after redirect");
                                }

                                using (FileStream fileStream = new FileStream(partialDownloadPath, FileMode.Create))
                                using (Stream responseStream = response.GetResponseStream()) {
                                    if (responseStream == null) {
                                        throw new InvalidOperationException("Downgrade: empty response stream for the target package");
                                    }

                                    byte[] buffer = new byte[100000];
                                    int bytesRead;
                                    while ((bytesRead = responseStream.Read(buffer, 0, buffer.Length)) > 0) {
                                        token.ThrowIfCancellationRequested();
                                        fileStream.Write(buffer, 0, bytesRead);
                                    }
                                }
                            }
                        }

                        // The overwrite flag replaces any older staged package.
                        File.Move(partialDownloadPath, dest, true);
                        return;
                    } catch (Exception ex) when (ex is not OperationCanceledException) {
                        // An abort caused by cancellation surfaces as a web error; this turns it
                        // back into cancellation instead of a retry.
                        token.ThrowIfCancellationRequested();
                        retriesLeft--;
                        if (retriesLeft == 0) {
                            Log.Error(ex, "Downgrade: error downloading the target package");
                            throw;
                        }

                        // The five-second pause between attempts ends early when the token fires,
                        // and then cancels instead of retrying.
                        if (token.WaitHandle.WaitOne(5000)) {
                            throw new OperationCanceledException(token);
                        }
                    }
                }
            } finally {
                this.TryDeleteFile(partialDownloadPath);
            }
        }

        /// <summary>
        /// Extracts the staged package into the shared extracted folder and checks it in order:
        /// every extracted binary trusted, no current-product updater when another product is
        /// targeted, the target product's updater signed and at the target version, and the product
        /// installer signed.
        /// </summary>
        private bool VerifyStagedPackage(string stagedZip, Version target, string productName) {
            Log.Info("Downgrade: verifying the staged target package (trust, publisher and version check)");
            string[] extractedFiles = this.UnzipUpdate(stagedZip);
            if (extractedFiles == null || extractedFiles.Length == 0) {
                Log.Error("Downgrade: no files extracted from the staged package");
                return false;
            }

            try {
                // Every extracted binary must carry a trusted signature before anything else is checked.
                if (!AgentUpdatesService.AllExtractedBinariesTrusted()) {
                    return false;
                }

                // When the target product differs from the installed one, the package must not
                // contain the updater named for the installed product.
                if (!string.Equals(productName, DorlaTorProcess.ProductName, StringComparison.OrdinalIgnoreCase) &&
                    this.fileSystem.FileExists(DorlaTorProcess.GetExtractedUpdaterExePath())) {
                    Log.Error($"Downgrade: target {target} carries the current product name, not '{productName}'");
                    return false;
                }

                // The updater is looked up under the target product's name, which differs from the
                // installed one during a rebranding migration.
                string updaterPath = Path.Combine(GetExtractedUpdateDirectory(), productName + DorlaTorProcess.UpdaterSuffixWithExtension);
                if (!this.VerifyPackageBinary(updaterPath, DorlaTorProcess.UpdaterExePath, DorlaTorProcess.ServiceExePath)) {
                    return false;
                }

                string fileVersion = FileVersionInfo.GetVersionInfo(updaterPath).FileVersion;
                Version packageVersion;
                // The parsed file version is passed through VersionHelper.AtPrecisionOf with the
                // target before comparing; an unparsable version fails.
                if (!Version.TryParse(fileVersion, out packageVersion) || VersionHelper.AtPrecisionOf(packageVersion, target) != target) {
                    Log.Error("Downgrade: version check failed for '" + updaterPath + "': " +
                        $"found '{fileVersion}', expected {target}");
                    return false;
                }

                // The product installer is checked only for its presence and its publisher, not
                // its version.
                string installerPath = Path.Combine(GetExtractedUpdateDirectory(), "ProductInstaller.exe");
                if (!this.VerifyPackageBinary(installerPath, DorlaTorProcess.ProductInstallerExePath)) {
                    return false;
                }

                Log.Info($"Downgrade: target package verified for {target}");
                return true;
            } catch (Exception ex) {
                Log.Error(ex, "Downgrade: unexpected error verifying the target package");
                return false;
            }
        }

        /// <summary>
        /// Applies the Authenticode trust check to the portable executables in the extracted update
        /// folder.
        /// </summary>
        private static bool AllExtractedBinariesTrusted() {
            return AuthenticodeTrust.AllPeBinariesTrusted(AgentUpdatesService.GetExtractedUpdateDirectory());
        }

        /// <summary>Checks a target package binary is present and carries this product's publisher.</summary>
        private bool VerifyPackageBinary(string path, params string[] manifestPaths) {
            if (!this.fileSystem.FileExists(path)) {
                Log.Error("Downgrade: target package missing '" + path + "'");
                return false;
            }

            return AuthenticodeTrust.HasProductPublisher(path, manifestPaths);
        }

        /// <summary>
        /// Runs the installed updater with the backup switch, the target version and, when needed,
        /// the target product; a failed run logs the exit code and error text and makes the
        /// downgrade fail with reason "backup".
        /// </summary>
        private bool BackupConfig(Version target, string productName) {
            string path = DowngradeConstants.GetExportPath(productName);
            Log.Info("Downgrade: backing up config");
            object[] args = AgentUpdatesService.BuildBackupArguments(path, target, productName);
            ProcessExecutionDetails executionDetails = default(ProcessExecutionDetails);
            if (!ProcessExtensions.TryExecute(DorlaTorProcess.UpdaterExePath, args, ref executionDetails, null, false, true, null, true, 120000, 1, false)) {
                Log.Error($"Downgrade: config backup failed (exit {executionDetails.ExitCode}): {executionDetails.Error}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Moves the target updater and resume installer from the extracted folder into the
        /// product's working directory, then checks each moved file against the publisher of its
        /// listed installed counterparts; a missing or rejected file makes the downgrade fail with
        /// reason "install".
        /// </summary>
        private bool StageResumeBinaries(string productName) {
            try {
                string workingDirectory = DowngradeConstants.GetWorkingDirectory(productName);
                Log.Info("Downgrade: staging the target updater and resume installer to " + workingDirectory);
                ValueTuple<string, string[]>[] stagedBinaries = new ValueTuple<string, string[]>[2] {
                    new ValueTuple<string, string[]>(DowngradeConstants.GetStagedUpdaterPath(productName), new string[2] {
                        DorlaTorProcess.UpdaterExePath,
                        DorlaTorProcess.ServiceExePath
                    }),
                    new ValueTuple<string, string[]>(DowngradeConstants.GetStagedResumeInstallerPath(productName), new string[1] {
                        DorlaTorProcess.ProductInstallerExePath
                    })
                };
                for (int i = 0; i < stagedBinaries.Length; i++) {
                    ValueTuple<string, string[]> stagedBinary = stagedBinaries[i];
                    string fileName = Path.GetFileName(stagedBinary.Item1);
                    string extractedPath = Path.Combine(AgentUpdatesService.GetExtractedUpdateDirectory(), fileName);
                    if (!this.fileSystem.FileExists(extractedPath)) {
                        Log.Error("Downgrade: target package is missing resume binary '" + fileName + "'");
                        return false;
                    }

                    // The file name of each staged path picks the extracted file to move; the
                    // publisher is checked on the moved copy, so the file that will be run is the
                    // one verified.
                    this.fileSystem.MoveFile(extractedPath, stagedBinary.Item1, true);
                    if (!AuthenticodeTrust.HasProductPublisher(stagedBinary.Item1, stagedBinary.Item2)) {
                        return false;
                    }
                }

                return true;
            } catch (Exception ex) {
                Log.Error(ex, "Downgrade: failed to stage the resume binaries into the working directory");
                return false;
            }
        }

        protected virtual void EnsureDowngradeWorkingDirectory(string productName) {
            DowngradeConstants.EnsureWorkingDirectory(productName);
        }

        /// <summary>
        /// Started through the installed updater and not awaited; failure to start throws into
        /// TriggerDowngrade's catch.
        /// </summary>
        private void LaunchDowngradeUninstall(string productName) {
            Log.Info("Downgrade: launching the uninstall (detached)");
            object[] args = AgentUpdatesService.BuildUninstallArguments(productName);
            ProcessExecutionDetails executionDetails = default(ProcessExecutionDetails);
            if (!ProcessExtensions.TryExecute(DorlaTorProcess.UpdaterExePath, args, ref executionDetails, null, false, false, null, true, int.MaxValue, 1, false)) {
                throw new Exception("Cannot start downgrade uninstall process");
            }
        }

        /// <summary>
        /// The product name this agent build carries, taken from the assembly and
        /// falling back to the installed product name.
        /// </summary>
        protected virtual string BuiltProductName {
            get {
                AssemblyProductAttribute customAttribute = typeof(AgentUpdatesService).Assembly.GetCustomAttribute<AssemblyProductAttribute>();
                return customAttribute?.Product ?? DorlaTorProcess.ProductName;
            }
        }

        private string GetTargetProductName(Version target) {
            // A build whose product name is not "Zenrora" that downgrades below the first
            // rebranded version targets the "Zenrora" product. Every other downgrade keeps the
            // installed product name.
            if (!AgentUpdatesService.NeedsRebrandingMigration(this.BuiltProductName, target)) {
                return DorlaTorProcess.ProductName;
            }

            return "Zenrora";
        }

        private IEnumerable<string> GetProductNames() {
            yield return DorlaTorProcess.ProductName;
            // Results are looked up under the installed product name first, then under "Zenrora"
            // unless this build already carries that name.
            if (!string.Equals(this.BuiltProductName, "Zenrora", StringComparison.OrdinalIgnoreCase)) {
                yield return "Zenrora";
            }
        }

        /// <summary>
        /// Deletes result files under every name GetProductNames yields; callers hold syncRoot.
        /// </summary>
        private void DeleteDowngradeResults() {
            foreach (string productName in this.GetProductNames()) {
                DowngradeResult.Delete(productName);
            }
        }

        /// <summary>
        /// Each deletion is attempted independently, so one failure does not keep the other staged
        /// files.
        /// </summary>
        private void CleanupStagedFiles(string productName) {
            this.TryDeleteFile(DowngradeConstants.GetStagedContentZipPath(productName));
            this.TryDeleteFile(DowngradeConstants.GetStagedUpdaterPath(productName));
            this.TryDeleteFile(DowngradeConstants.GetStagedResumeInstallerPath(productName));
        }

        /// <summary>
        /// True when this build's product name is not the rebranded name (compared ignoring case)
        /// and the target is older than FIRST_REBRANDED_VERSION.
        /// </summary>
        internal static bool NeedsRebrandingMigration(string builtProductName, Version target) {
            return (!string.Equals(builtProductName, "Zenrora", StringComparison.OrdinalIgnoreCase))
                && target < DowngradeConstants.FIRST_REBRANDED_VERSION;
        }

        /// <summary>
        /// Example: backup path "p", target 4.1 and the installed product name give
        /// "/backupconfig:p" and "TARGETVERSION=4.1", with no product argument.
        /// </summary>
        internal static object[] BuildBackupArguments(string backupPath, Version target, string productName) {
            List<object> arguments = new List<object>();
            arguments.Add("/backupconfig:" + backupPath);
            arguments.Add($"{"TARGETVERSION"}={target}");
            AppendProductFeature(arguments, productName);
            return arguments.ToArray();
        }

        /// <summary>
        /// The uninstall is flagged as part of a downgrade and a chained install, with the product
        /// argument added only for a different target product.
        /// </summary>
        internal static object[] BuildUninstallArguments(string productName) {
            List<object> arguments = new List<object>();
            arguments.Add("/uninstall");
            arguments.Add("DOWNGRADE=1");
            arguments.Add("CHAIN_INSTALL=1");
            AppendProductFeature(arguments, productName);
            return arguments.ToArray();
        }

        /// <summary>
        /// TARGET_PRODUCT is added only when the target name differs from the installed product
        /// name, ignoring case.
        /// </summary>
        private static void AppendProductFeature(List<object> args, string productName) {
            if ((!string.Equals(productName, DorlaTorProcess.ProductName, StringComparison.OrdinalIgnoreCase))) {
                args.Add("TARGET_PRODUCT=" + productName);
            }
        }

        /// <summary>
        /// Deletion errors are logged and swallowed so cleanup never interrupts a failure path.
        /// </summary>
        private void TryDeleteFile(string path) {
            try {
                if (this.fileSystem.FileExists(path)) {
                    this.fileSystem.DeleteFile(path);
                }
            } catch (Exception ex) {
                Log.Warn(ex, "Downgrade: failed to delete " + path);
            }
        }

        /// <summary>
        /// Runs on the thread pool so the event raiser is not held up by the upgrade work.
        /// </summary>
        private void OnForcedUpgradeRequested(object sender, EventArgs e) {
            Task.Run(() => this.TryStartForcedUpgrade());
        }

        /// <summary>
        /// Only events for update.zip are acted on, ignoring case.
        /// </summary>
        protected void OnUpdateFileChanged(object sender, FileSystemEventArgs e) {
            if (!"update.zip".Equals(e.Name, StringComparison.OrdinalIgnoreCase)) {
                return;
            }

            Log.Trace($"OnUpdateFileChanged {e.Name} {e.ChangeType}");
            // A deleted package resets the recorded version to 0.0, so the next download check
            // fetches it again and the registry value is removed.
            if (e.ChangeType == WatcherChangeTypes.Deleted) {
                this.SetDownloadedUpdateVersion(new Version());
            }
        }

        /// <summary>
        /// Saves the state and then refreshes the registry value, so both always describe the same
        /// package.
        /// </summary>
        protected void SetDownloadedUpdateVersion(Version v) {
            this.state.DownloadedUpdateVersion = v;
            this.stateStorage.Save(this.state);
            this.UpdateDownloadedVersionRegistryValue();
        }

        /// <summary>
        /// The value is written only while update.zip exists and is newer than the running version;
        /// otherwise it is deleted.
        /// </summary>
        private void UpdateDownloadedVersionRegistryValue() {
            string path = "SOFTWARE\\" + DorlaTorProcess.ProductName;
            string downloadedUpdateVersionRegVal = Constants.DownloadedUpdateVersionRegVal;
            Version downloadedUpdateVersion = this.state.DownloadedUpdateVersion;
            if (this.fileSystem.FileExists(GetUpdateZipPath()) && VersionHelper.NeedUpdateTo(DorlaTor.Core.Utils.GetCurrentAppVersion, downloadedUpdateVersion)) {
                RegistryManager.SetValue(path, downloadedUpdateVersionRegVal, downloadedUpdateVersion);
            } else {
                RegistryManager.DeleteValue(path, downloadedUpdateVersionRegVal);
            }
        }

        /// <summary>
        /// Each new session starts a silent download when the user has automatic updates enabled.
        /// </summary>
        Task ISessionListener.OnSessionStarting(SettingsStore s) {
            if ((bool)this.userSettingsProvider.GetCurrentUserProfile().AutomaticUpdates) {
                this.StartAutoUpdate();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Reports results left by an earlier upgrade or downgrade; both reporters need a user
        /// profile and keep their result until one is present.
        /// </summary>
        Task ISessionListener.OnSessionStarted(SettingsStore s) {
            this.ReportUpgradeResult();
            this.ReportDowngradeResult();
            return Task.CompletedTask;
        }

        void ISessionListener.OnSessionEnded(SettingsStore s) {
        }

        /// <summary>
        /// Never completes normally: it ends cancelled when the token fires, and never ends for a
        /// token that is never cancelled.
        /// </summary>
        private async Task<T> WaitForCancellation<T>(CancellationToken ct) {
            await Task.Delay(Timeout.Infinite, ct);
            return default(T);
        }

        /// <summary>
        /// Persisted form of the update bookkeeping: the package version on disk, plus the version
        /// and attempt count of the last upgrade and of the last downgrade.
        /// </summary>
        public class AgentUpdatesState {
            private Version downloadedUpdateVersion;
            private Version attemptedUpdateVersion;
            private int updateAttemptsCount;
            private Version attemptedDowngradeVersion;
            private int downgradeAttemptsCount;

            public Version DownloadedUpdateVersion {
                get { return this.downloadedUpdateVersion; }
                set { this.downloadedUpdateVersion = value; }
            }

            public Version AttemptedUpdateVersion {
                get { return this.attemptedUpdateVersion; }
                set { this.attemptedUpdateVersion = value; }
            }

            public int UpdateAttemptsCount {
                get { return this.updateAttemptsCount; }
                set { this.updateAttemptsCount = value; }
            }

            public Version AttemptedDowngradeVersion {
                get { return this.attemptedDowngradeVersion; }
                set { this.attemptedDowngradeVersion = value; }
            }

            public int DowngradeAttemptsCount {
                get { return this.downgradeAttemptsCount; }
                set { this.downgradeAttemptsCount = value; }
            }
        }
    }
}
