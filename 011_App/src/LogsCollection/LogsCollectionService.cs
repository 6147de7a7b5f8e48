/*
 * Runs one diagnostics collection at a time on a background thread, driving an
 * IDiagnosticsCollector through a table of per-category actions and then saving the resulting zip
 * to the collected-logs directory. CollectLogs admits a request under runLock, records its mode
 * and request, and awaits RunCollection. CancelLogsCollection only cancels the shared token
 * source, which the loop and the collector calls read. In Automatic mode status and completion go
 * to the UI callbacks; in Manual mode they are only logged, and analytics events carry the request
 * id. After every run, Cleanup clears isRunning, renews a cancelled token source and deletes the
 * temporary folder and archive.
 */
#pragma warning disable RS0030
#pragma warning disable RS0041
namespace LogsCollection {
	using System.Collections.Generic;
	using System.Runtime.CompilerServices;
	using System;
	using System.Threading.Tasks;
	using NLog;
	using DorlaTor.Core;
	using DorlaTor.Core.EventReporter;
	using DorlaTor.Core.Ipc.Client;
	using DorlaTor.Core.Ipc.Model;
	using DorlaTor.Core.Ipc.Service;
	using DorlaTor.Core.SupportTools;
	using System.Threading;
	using System.IO;
	using ProfileSync;
	using DiagnosticsCollection;
	using Diagnostics.Collection;
	using ArchiveCore;
	using App.Ipc;
	using DeviceState;
	using DorlaTor.Agent.Analytics;
	using FeatureToggleService;
	public class LogsCollectionService : ILogsCollectionSvc {
		private static readonly Logger logger;
		/// <summary>
		/// Shared by every collector call and the loop in RunCollection; Cleanup swaps in a fresh
		/// source once this one is cancelled, so the next run does not start out cancelled.
		/// </summary>
		private CancellationTokenSource cancellationTokenSource;
		private IHolder<ISvcToUiCallbacks> uiCallbacksHolder;
		private readonly IDiagnosticsCollector diagnosticsCollector;
		private readonly ITextUtilities textUtilities;
		private CollectLogsRequest logsRequest;
		private LogsCollectionMode logsMode;
		private string collectionDirectory;
		private string archivePath;
		private readonly IServiceConfigSvc serviceConfig;
		private readonly IProfileSyncTarget profileSyncTarget;
		private UserProfile userProfile;
		private IDeviceContextState deviceContext;
		private bool isRunning;
		private readonly object runLock = new object();
		/// <summary>
		/// Kept as a field across runs; each path through RunCollection's try (success, cancel
		/// return, exception) sets it before the finally block reports it.
		/// </summary>
		private LogCollectionCompletedStatus completedStatus;
		private YarkonEventReporter eventReporter;
		private string fileName;
		private FeatureToggles featureToggles;
		/// <summary>
		/// True for Manual mode; the setter-style collectors pass this value, so Manual runs send
		/// true and Automatic runs send false.
		/// </summary>
		[SpecialName]
		private bool IsManualMode() {
			return logsMode == LogsCollectionMode.Manual;
		}
		public ISvcToUiCallbacks GetUiCallbacks() => uiCallbacksHolder?.GetValue();
		private bool isExtensiveLogsCollectionEnabled;
		public bool IsExtensiveLogsCollectionEnabled {
			get { return isExtensiveLogsCollectionEnabled; }
			set { isExtensiveLogsCollectionEnabled = value; }
		}
		/// <summary>
		/// Blocks synchronously on the config call to seed the extensive-logs flag, then subscribes
		/// so later config changes and collector status messages flow back into this instance.
		/// </summary>
		public LogsCollectionService(IHolder<ISvcToUiCallbacks> a,
			IServiceConfigSvc b,
			IProfileSyncTarget c,
			IDeviceContextState e,
			YarkonEventReporter f,
			IDiagnosticsCollector l,
			ITextUtilities m) {
			cancellationTokenSource = new CancellationTokenSource();
			completedStatus = LogCollectionCompletedStatus.Failed;
			fileName = string.Empty;
			featureToggles = new FeatureToggles();
			uiCallbacksHolder = a;
			serviceConfig = b;
			profileSyncTarget = c;
			deviceContext = e;
			eventReporter = f;
			isExtensiveLogsCollectionEnabled = serviceConfig.IsExtensiveLogsCollectionEnabled().GetAwaiter().GetResult();
			diagnosticsCollector = l;
			textUtilities = m;
			serviceConfig.OnExtensiveLogsCollectionChanged += OnExtensiveLogsCollectionChanged;
			diagnosticsCollector.OnSendStatusMessage += OnCollectorStatus;
		}
		public async Task CollectLogs(
			CollectLogsArgs args) {
			// The mode fields are written only when the request is accepted, so a running
			// collection keeps the mode it reports with.
			bool accepted;
			lock (runLock) {
				accepted = !isRunning;
				if (accepted) {
					isRunning = true;
					logsMode = args.LogsMode;
					// The collector's IsRunning flag is set true only for Automatic runs, and
					// false for Manual ones.
					diagnosticsCollector.IsRunning = logsMode == LogsCollectionMode.Automatic;
				}
			}
			if (!accepted) {
				// logsMode still holds the running collection's mode here, so this message reaches
				// the UI only when the running collection is Automatic.
				ReportStatus($"Starting log collection mode: {args.LogsMode} Ignored because already running in mode {logsMode}");
				if (args.LogsMode == LogsCollectionMode.Automatic) {
					// An Automatic caller that is turned away still receives a completion, with
					// status Cancel and "ignore collection" in the slot that a successful run
					// fills with the file name.
					GetUiCallbacks()?.OnLogsCollectionCompleted(new LogsCollectionCompletedArgs(
						LogCollectionCompletedStatus.Cancel, "ignore collection", string.Empty, null));
				}
				return;
			}
			try {
				logsRequest = args.LogsRequest;
				userProfile = profileSyncTarget.GetCurrentUserProfile();
				ReportStatus($"Starting log collection in mode {logsMode}");
			} catch {
				// Without this reset a failed profile lookup would leave isRunning true, and every
				// later request would be rejected.
				isRunning = false;
				throw;
			}
			// Awaiting here means CollectLogs finishes only after the whole run, including cleanup
			// and the completion callback.
			await Task.Run(RunCollection);
		}
		public Task CancelLogsCollection() {
			// Cancellation is cooperative: the loop checks the token after each category, and
			// compression is still attempted before the cancel branch returns.
			if (isRunning) {
				if (!cancellationTokenSource.IsCancellationRequested) {
					cancellationTokenSource.Cancel();
				}
				ReportStatus("Cancelling...");
			} else {
				ReportStatus("not running ...");
			}
			return Task.CompletedTask;
		}
		private void ReportStatus(string status) {
			logger.Info("Logs collection status:" + status);
			// Every status is logged, but only Automatic runs forward it to the UI.
			if (logsMode == LogsCollectionMode.Automatic) {
				GetUiCallbacks()?.OnLogsCollectionStatus(status);
			}
		}
		private void CollectFireFly() {
			diagnosticsCollector.CollectDisplayInfo(cancellationTokenSource);
		}
		private void CollectCommonAppLogs() {
			diagnosticsCollector.CollectProcessList(cancellationTokenSource);
		}
		private void CollectGroupPolicies() {
			diagnosticsCollector.SetVerboseLogging(IsManualMode());
		}
		private void CollectAppSettings() {
			diagnosticsCollector.CollectNetworkInfo(cancellationTokenSource);
		}
		private void CollectIpConfiguration() {
			diagnosticsCollector.SetIncludeLogs(IsManualMode());
		}
		private void CollectPingDetails() {
			// Reads userProfile, which CollectLogs sets before the run starts; a null profile
			// would throw here and end the run as Failed.
			diagnosticsCollector.CollectRegistryValues(IsManualMode(), userProfile.TenantId, cancellationTokenSource);
		}
		private void CollectTcpPorts() {
			diagnosticsCollector.CollectFirewallRules(cancellationTokenSource);
		}
		private void RunSpeedTest() {
			diagnosticsCollector.CollectInstalledSoftware(cancellationTokenSource);
		}
		private void CollectPowerSettings() {
			diagnosticsCollector.CollectPowerSettings(cancellationTokenSource);
		}
		private void CollectApplicationEventLog() {
			diagnosticsCollector.CopyApplicationEvents();
		}
		private void CollectSystemEventLog() {
			diagnosticsCollector.UploadReport();
		}
		private void CollectOsUpdates() {
			diagnosticsCollector.SetIncludeDrivers(IsManualMode());
		}
		private void CollectProcesses() {
			diagnosticsCollector.SetIncludeNetwork(IsManualMode());
		}
		private void CollectWireguardLogs() {
			diagnosticsCollector.SetCompressOutput(IsManualMode());
		}
		private void CollectApplicationLogs() {
			diagnosticsCollector.StartCollection(cancellationTokenSource);
		}
		private void CollectRoutes() {
			diagnosticsCollector.CollectEventLogsAsync();
		}
		/// <summary>
		/// Runs in RunCollection's finally on every outcome; delete errors are swallowed so a
		/// locked file cannot hide the run's real status.
		/// </summary>
		private void Cleanup() {
			isRunning = false;
			if (cancellationTokenSource.IsCancellationRequested) {
				cancellationTokenSource = new CancellationTokenSource();
			}
			if (Directory.Exists(collectionDirectory)) {
				try {
					Directory.Delete(collectionDirectory, true);
				} catch (Exception) {
					//ignore
				}
			}
			if (File.Exists(archivePath)) {
				try {
					File.Delete(archivePath);
				} catch (Exception) {
					//ignore
				}
			}
		}
		/// <summary>
		/// GroupPolicies is marked disabled in featureToggles, which RunIfEnabled consults, so its
		/// entry in the table stays but is skipped.
		/// </summary>
		private void DisableUnsupportedCategories() {
			featureToggles.Disable(DiagnosticsCollection.DiagnosticCategory.GroupPolicies);
		}
		private void RunIfEnabled(DiagnosticsCollection.DiagnosticCategory category, Action collect) {
			if (!featureToggles.IsEnabled(category)) {
				return;
			}
			collect();
		}
		/// <summary>
		/// Rebuilt on each run, so a change to the extensive-logs flag takes effect on the next
		/// collection rather than the current one.
		/// </summary>
		private Dictionary<DiagnosticsCollection.DiagnosticCategory, Action> BuildCollectors() {
			var collectors = new Dictionary<DiagnosticsCollection.DiagnosticCategory, Action> {
				{ DiagnosticsCollection.DiagnosticCategory.ApplicationLogs, CollectApplicationLogs },
				{ DiagnosticsCollection.DiagnosticCategory.ServiceLogs, diagnosticsCollector.ClearCollectedData},
				{ DiagnosticsCollection.DiagnosticCategory.GroupPolicies, CollectGroupPolicies},
				{ DiagnosticsCollection.DiagnosticCategory.AppSettings, CollectAppSettings },
				{ DiagnosticsCollection.DiagnosticCategory.IpConfiguration, CollectIpConfiguration},
				{ DiagnosticsCollection.DiagnosticCategory.Routes, CollectRoutes },
				{ DiagnosticsCollection.DiagnosticCategory.PingDetails, CollectPingDetails },
				{ DiagnosticsCollection.DiagnosticCategory.TcpPorts, CollectTcpPorts },
				{ DiagnosticsCollection.DiagnosticCategory.PowerSettings, CollectPowerSettings},
				{ DiagnosticsCollection.DiagnosticCategory.ApplicationEventLog, CollectApplicationEventLog},
				{ DiagnosticsCollection.DiagnosticCategory.SystemEventLog, CollectSystemEventLog},
				{ DiagnosticsCollection.DiagnosticCategory.ServicesAndDrivers, diagnosticsCollector.CollectServicesAndDrivers },
				{ DiagnosticsCollection.DiagnosticCategory.OsUpdates, CollectOsUpdates},
				{ DiagnosticsCollection.DiagnosticCategory.Processes, CollectProcesses},
				{ DiagnosticsCollection.DiagnosticCategory.WireguardLogs, CollectWireguardLogs },
				{ DiagnosticsCollection.DiagnosticCategory.FireFly, CollectFireFly},
				{ DiagnosticsCollection.DiagnosticCategory.CommonAppLogs, CollectCommonAppLogs },
			};
			// The two extra keys are absent from the initializer, so TryAdd adds them;
			// ServiceDumpFiles maps to StopCollection and SpeedTest to RunSpeedTest, which
			// collects installed software.
			if (isExtensiveLogsCollectionEnabled) {
				collectors.TryAdd(DiagnosticsCollection.DiagnosticCategory.ServiceDumpFiles, diagnosticsCollector.StopCollection);
				collectors.TryAdd(DiagnosticsCollection.DiagnosticCategory.SpeedTest, RunSpeedTest);
			}
			return collectors;
		}
		private void ReportCompleted() {
			if (logsMode == LogsCollectionMode.Manual) {
				eventReporter.ReportEvent(ReportingEvent.BuildEvent("Logs", "support|support|run_troubleshooting_completed").WithContextParam("request_id", logsRequest?.RequestId));
				return;
			}
			eventReporter.ReportEvent(ReportingEvent.BuildEvent("Logs", "support|support|run_troubleshooting_completed"));
		}
		/// <summary>
		/// isRunning is set again because this method can be entered apart from CollectLogs; the
		/// collected-logs directory is read before the try so the finally block can pass it to the
		/// UI.
		/// </summary>
		private void RunCollection() {
			isRunning = true;
			ReportStatus("LogsCollection_StartingJob");
			string collectedLogsDirectory = DorlaTorProcess.GetCollectedLogsDirectory();
			try {
				if (logsMode == LogsCollectionMode.Manual) {
					eventReporter.ReportEvent(ReportingEvent.BuildEvent("Logs", "support|support|run_troubleshooting_start").WithContextParam("request_id", logsRequest?.RequestId));
				} else {
					eventReporter.ReportEvent(ReportingEvent.BuildEvent("Logs", "support|support|run_troubleshooting_start"));
				}
				string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
				string safeHostName = textUtilities.GetSafeHostName(deviceContext.DeviceId);
				// For example, tenant "t1", user "u7" and safe host "pc1" give "t1-<14-digit local
				// time>-u7-pc1"; the working folder sits under the profile's Temp folder, and the
				// archive takes the same path plus ".zip".
				fileName = $"{deviceContext.TenantId}-{timestamp}-{userProfile.UserID}-{safeHostName}";
				// Casting to UserProfileManager throws InvalidCastException for any other
				// IProfileSyncTarget, which the catch below turns into a Failed run.
				collectionDirectory = Path.Combine(((UserProfileManager)profileSyncTarget).GetUserProfileDir(), "Temp", fileName);
				archivePath = collectionDirectory + ".zip";
				diagnosticsCollector.SetOutputPath(collectionDirectory);
				Dictionary<DiagnosticsCollection.DiagnosticCategory, Action> collectors = BuildCollectors();
				// Called after the table is built; it only changes toggles, and RunIfEnabled reads
				// them during the loop.
				DisableUnsupportedCategories();
				// Collection runs on a pool thread whose priority is reset to Normal in the
				// finally block, so a reused thread does not keep this lowered value.
				Thread.CurrentThread.Priority = ThreadPriority.Lowest;
				Directory.CreateDirectory(collectionDirectory);
				// The token is checked after each entry, including skipped ones, so at most one
				// category starts after a cancel request.
				foreach (KeyValuePair<DiagnosticsCollection.DiagnosticCategory, Action> collector in collectors) {
					RunIfEnabled(collector.Key, collector.Value);
					if (cancellationTokenSource.IsCancellationRequested) {
						break;
					}
				}
				ReportStatus("LogsCollection_CompressingFiles");
				// File.Copy below needs a file at archivePath; if this step leaves none, Copy
				// throws and the run ends Failed.
				textUtilities.ReplaceText(timestamp, archivePath, collectionDirectory);
				// The cancel branch returns without saving, and the finally block still cleans up
				// and reports Cancel.
				if (cancellationTokenSource.IsCancellationRequested) {
					fileName = "Canceld";
					completedStatus = LogCollectionCompletedStatus.Cancel;
					return;
				}
				Directory.CreateDirectory(collectedLogsDirectory);
				string savedArchivePath = Path.Combine(collectedLogsDirectory, fileName + ".zip");
				logger.Info("Saving logs to disk, path " + savedArchivePath);
				// Overwrites any saved archive of the same name; the temporary archive is deleted
				// afterwards by Cleanup, leaving only this copy.
				File.Copy(archivePath, savedArchivePath, true);
				textUtilities.NormalizeText(savedArchivePath);
				completedStatus = LogCollectionCompletedStatus.Success;
				ReportCompleted();
			} catch (Exception ex) {
				logger.Error(ex, "Error in log collection");
				completedStatus = LogCollectionCompletedStatus.Failed;
				// Manual failures also record the request id and the file name built so far, which
				// is empty if the failure came before naming.
				if (logsMode == LogsCollectionMode.Manual) {
					eventReporter.ReportEvent(ReportingEvent.BuildEvent("Logs", "support|support|run_troubleshooting_failed").WithError(string.Empty, ex.Message).WithContextParam("request_id", logsRequest?.RequestId).WithContextParam("file_name", fileName));
				} else {
					eventReporter.ReportEvent(ReportingEvent.BuildEvent("Logs", "support|support|run_troubleshooting_failed").WithError(string.Empty, ex.Message));
				}
			} finally {
				Cleanup();
				ReportStatus($"Collecting log is done, mode:{logsMode} status:{completedStatus}");
				Thread.CurrentThread.Priority = ThreadPriority.Normal;
				// Only Automatic runs are told of completion, getting the status, the file name
				// and the folder holding the saved zip.
				if (logsMode == LogsCollectionMode.Automatic) {
					GetUiCallbacks()?.OnLogsCollectionCompleted(new LogsCollectionCompletedArgs(
						completedStatus, fileName, string.Empty, collectedLogsDirectory));
				}
			}
		}
		static LogsCollectionService() {
			logger = LogManager.GetCurrentClassLogger();
		}
		/// <summary>
		/// Only updates the flag; BuildCollectors reads it at the start of the next run.
		/// </summary>
		private void OnExtensiveLogsCollectionChanged(object sender, bool isEnabled) { IsExtensiveLogsCollectionEnabled = isEnabled; }
		/// <summary>
		/// Collector messages go through ReportStatus, so they reach the UI only during Automatic
		/// runs.
		/// </summary>
		private void OnCollectorStatus(object sender, string status) { ReportStatus(status); }
	}
}
