/*
 * Gathers diagnostic data into a temp folder and zips it. It then either copies the zip to a local
 * shared folder or uploads it, reporting progress and the outcome. CollectLogs admits one run at a
 * time under runLock, stores the request, user profile and mode, and then awaits RunCollection on
 * a pool thread. RunCollection names the bundle, maps each log category to a collector action, and
 * runs each allowed action until cancellation. It then archives and saves or uploads, and its
 * finally block cleans up and signals completion. logsMode decides reporting: User runs get UI
 * callbacks, while Service runs send events carrying the request id.
 */
#nullable enable
namespace LogsCollection
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Text.RegularExpressions;
	using System.Threading.Tasks;
	using System.Threading;
	using NLog;
	using Zenrora.CrossSolution;
	using DorlaTor.Core;
	using DorlaTor.Core.Ipc.Client;
	using DorlaTor.Core.Ipc.Model;
	using DorlaTor.Core.Ipc.Service;
	using DorlaTor.Core.SupportTools;
	using DorlaTor.Core.SwgAlwaysOn;
	using DorlaTor.Core.WebApiInterface;
	using DorlaTor.Core.EventReporter;
	public class LogsCollectionSvc : ILogsCollectionSvc
	{
		private static readonly Logger Log = LogManager.GetCurrentClassLogger();

		public bool IsExtensiveLogsCollectionEnabled
		{
			get { return extensiveLogsEnabled; }
			set { extensiveLogsEnabled = value; }
		}

		/// <summary>
		/// Shared by the collectors and CancelLogsCollection. Cleanup replaces it after a
		/// cancellation, so the next run starts with an uncancelled token.
		/// </summary>
		private CancellationTokenSource cancellationSource = new CancellationTokenSource();
		private readonly CallbackHolder<ISvcToUiCallbacks> callbackHolder;
		private readonly Zenrora.CrossSolution.ILogsUploader uploader;
		private readonly LogCollectors collectors;
		private readonly LogArchiver archiver;
		private CollectLogsRequest logsRequest;
		private LogsCollectionMode logsMode;
		private string tempFolderPath;
		private string zipFilePath;
		private TroubleshootingResponse troubleshootingResponse;
		private readonly IServiceConfigSvc configService;
		private readonly UserSessionProvider sessionProvider;
		private UserProfile userProfile;

		private bool IsServiceMode()
		{
			return logsMode == LogsCollectionMode.Service;
		}

		private DorlaTor.Core.SwgAlwaysOn.GlobalConfigManager configManager;
		private DeviceContext deviceContext;
		public ISvcToUiCallbacks GetCallbacks()
		{
			return callbackHolder?.yyeYWoAfPoE();
		}

		/// <summary>
		/// CollectLogs sets this under runLock so that only one run is admitted at a time. Cleanup
		/// clears it at the end of a run, and so does a failed setup.
		/// </summary>
		private bool isRunning = false;
		private readonly object runLock = new object();
		public bool IsSaveToDiskEnabled()
		{
			return SaveToDisk;
		}

		/// <summary>
		/// The outcome passed to the completion callback. It starts as Failed and is overwritten by
		/// the save, upload, cancel and error paths.
		/// </summary>
		private LogCollectionCompletedStatus completedStatus = LogCollectionCompletedStatus.Failed;
		private EventLog eventLog;
		private string logFileName = string.Empty;
		private string supportTicket = string.Empty;
		private GroupPolicyFilter groupPolicyFilter = new GroupPolicyFilter();
		private bool extensiveLogsEnabled = false;
		/// <summary>
		/// Mirrors the "ffKey.agent.logscollection" flag. When it is true, RunCollection copies the
		/// zip to a local folder first and uploads it afterwards.
		/// </summary>
		private bool SaveToDisk { get; set; }
		public LogsCollectionSvc(
			CallbackHolder<ISvcToUiCallbacks> callbacks,
			IServiceConfigSvc serviceConfig,
			UserSessionProvider pathAndFiles,
			DeviceContext userManager,
			EventLog reportingSystem,
			DorlaTor.Core.SwgAlwaysOn.GlobalConfigManager globalConfigManager,
			Zenrora.CrossSolution.ILogsUploader logsUploader,
			LogCollectors logsCollectionReporting,
			LogArchiver logPackager)
		{
			callbackHolder = callbacks;
			configService = serviceConfig;
			sessionProvider = pathAndFiles;
			deviceContext = userManager;
			eventLog = reportingSystem;
			configManager = globalConfigManager;
			extensiveLogsEnabled = false;
			uploader = logsUploader;
			collectors = logsCollectionReporting;
			archiver = logPackager;

			// The subscription's return value gives the starting state. Later flag changes update
			// SaveToDisk and are passed on to the UI through the callback.
			SaveToDisk = configManager.SubscribeToFeatureFlag("ffKey.agent.logscollection", state =>
			{
				SaveToDisk = state;
				GetCallbacks()?.OnLogsCollectionFlagChanged(state);
			});
			// Collector status messages are routed through ReportStatus, so they follow the same
			// logging and UI rules.
			configService.OnExtensiveLogsCollectionChanged += HandleExtensiveLogsChanged;
			collectors.Cp1Y14fnIVJ(HandleCollectorStatus);
		}

		public async Task CollectLogs(CollectLogsArgs args)
		{
			// The mode is stored only when the request is accepted, so a running job keeps its
			// own mode.
			bool accepted;
			// The check and the set share one lock, so two concurrent requests cannot both start a
			// run.
			lock (runLock)
			{
				accepted = !isRunning;
				if (accepted)
				{
					isRunning = true;
					logsMode = args.LogsMode;
					collectors.jYCY1fOXdKE(logsMode == LogsCollectionMode.User);
				}
			}

			if (accepted)
			{
				try
				{
					logsRequest = args.LogsRequest;
					userProfile = sessionProvider.pEsY1ecIW1a();
					ReportStatus($"Starting log collection in mode {logsMode}");
				}
				catch
				{
					// Setup failed before the background run started, so the flag is cleared here.
					// Otherwise every later request would be ignored.
					isRunning = false;
					throw;
				}
				// Awaiting the pool-thread run means the returned task finishes only after the
				// whole run is done, including cleanup and the completion callback.
				await Task.Run(RunCollection);
			}
			else
			{
				// logsMode still holds the running job's mode, so this message reaches the UI only
				// when the running job is a User run.
				ReportStatus($"Starting log collection mode: {args.LogsMode} Ignored because already running in mode {logsMode}");
				if (args.LogsMode == LogsCollectionMode.User)
				{
					// A User request that is turned away still gets a Cancelled completion, so the
					// caller is not left waiting for one.
					GetCallbacks()?.OnLogsCollectionCompleted(new LogsCollectionCompletedArgs(LogCollectionCompletedStatus.Cancelled, "ignore collection", string.Empty, null));
				}
			}
		}

		/// <summary>
		/// Only signals the token and returns at once. RunCollection checks the token after each
		/// category, so the collector in progress finishes unless it watches the token itself.
		/// </summary>
		public Task CancelLogsCollection()
		{
			if (isRunning)
			{
				if (!cancellationSource.IsCancellationRequested)
				{
					cancellationSource.Cancel();
				}

				ReportStatus("Cancelling...");
			}
			else
			{
				ReportStatus("not running ...");
			}

			return Task.CompletedTask;
		}

		/// <summary>
		/// Every message is logged, but only User runs forward it to the UI callback.
		/// </summary>
		private void ReportStatus(string a)
		{
			Log.Info("Logs collection status:" + a);
			if (logsMode == LogsCollectionMode.User)
			{
				GetCallbacks()?.OnLogsCollectionStatus(a);
			}
		}

		private void CollectFireFly()
		{
			collectors.yXDY1FOvcvY(cancellationSource);
		}

		private void CollectGroupPolicies()
		{
			collectors.INWY159Aqcy(IsServiceMode());
		}

		private void CollectAppSettings()
		{
			collectors.UKqY1lICjs6(cancellationSource);
		}

		private void CollectIpConfiguration()
		{
			collectors.RjNY1VIJAyM(IsServiceMode());
		}

		private void CollectPingDetails()
		{
			collectors.AaDY18OUDgM(IsServiceMode(), userProfile.TenantId, cancellationSource);
		}

		private void CollectTcpPorts()
		{
			collectors.dnlY1330rim(cancellationSource);
		}

		private void RunSpeedTest()
		{
			collectors.xrOY1yvlRRJ(cancellationSource);
		}

		private void CollectPowerSettings()
		{
			collectors.CollectPowerSettings(cancellationSource);
		}

		private void CollectApplicationEventLog()
		{
			collectors.ByXY1uNto6o(IsServiceMode());
		}

		private void CollectSystemEventLog()
		{
			collectors.mJHY12p4faE(IsServiceMode());
		}

		private void CollectOsUpdates()
		{
			collectors.tJMY1ac256I(IsServiceMode());
		}

		private void CollectProcesses()
		{
			collectors.sJMY10ENaUl(IsServiceMode());
		}

		private void CollectWireguardLogs()
		{
			collectors.p0iY160cdXO(IsServiceMode());
		}

		private void CollectApplicationLogs()
		{
			collectors.OwqY1mvHVRq(cancellationSource);
		}

		private void CollectRoutes()
		{
			collectors.aH2Y1kKNkhB();
		}

		/// <summary>
		/// Runs from RunCollection's finally block, after any upload, because it deletes both the
		/// temp folder and the zip. Delete errors are swallowed, so cleanup itself does not throw.
		/// </summary>
		private void Cleanup()
		{
			isRunning = false;
			if (cancellationSource.IsCancellationRequested)
			{
				cancellationSource = new CancellationTokenSource();
			}

			if (Directory.Exists(tempFolderPath))
			{
				try { Directory.Delete(tempFolderPath, true); } catch (Exception) {}
			}

			if (File.Exists(zipFilePath))
			{
				try { File.Delete(zipFilePath); } catch (Exception) {}
			}
		}

		private void ApplyGroupPolicyFilter()
		{
			groupPolicyFilter.MefA0CeVBc(LogCategory.GroupPolicies);
		}

		/// <summary>
		/// Skips the category when groupPolicyFilter.kRQA6gm4Ob returns false for it. Otherwise the
		/// action runs on the calling thread.
		/// </summary>
		private void RunIfAllowed(LogCategory category, Action collect)
		{
			if (!groupPolicyFilter.kRQA6gm4Ob(category))
			{
				return;
			}

			collect.Invoke();
		}

		/// <summary>
		/// this is the actual command dictionary to add an entry into if support requests a new log based in directive/instruction
		/// </summary>
		/// <returns>dictionary of log category and the collector method to be invoked</returns>
		private Dictionary<LogCategory, Action> BuildCollectors()
		{
			Dictionary<LogCategory, Action> dictionary = new Dictionary<LogCategory, Action>
			{
				{ LogCategory.ApplicationLogs, CollectApplicationLogs },
				{ LogCategory.ServiceLogs, collectors.HssY1H8rvhf },
				{ LogCategory.GroupPolicies, CollectGroupPolicies },
				{ LogCategory.AppSettings, CollectAppSettings },
				{ LogCategory.IpConfiguration, CollectIpConfiguration },
				{ LogCategory.Routes, CollectRoutes },
				{ LogCategory.PingDetails, CollectPingDetails },
				{ LogCategory.TcpPorts, CollectTcpPorts },
				{ LogCategory.PowerSettings, CollectPowerSettings },
				{ LogCategory.ApplicationEventLog, CollectApplicationEventLog },
				{ LogCategory.SystemEventLog, CollectSystemEventLog },
				{ LogCategory.ServicesAndDrivers, collectors.CollectServicesAndDrivers },
				{ LogCategory.OsUpdates, CollectOsUpdates },
				{ LogCategory.Processes, CollectProcesses },
				{ LogCategory.WireguardLogs, CollectWireguardLogs },
				{ LogCategory.FireFly, CollectFireFly }
			};
			// The two extra categories are added only if extensive logs are enabled when the map
			// is built. A change made during a run does not affect that run.
			if (extensiveLogsEnabled)
			{
				dictionary.TryAdd(LogCategory.ServiceDumpFiles, collectors.KdlY1InIdTg);
				dictionary.TryAdd(LogCategory.SpeedTest, RunSpeedTest);
			}

			return dictionary;
		}
		private void UploadLogs()
		{
			ReportStatus("LogsCollection_UploadingCollectedData");
			try
			{
				// The zip is uploaded over SFTP in every mode, using a temp folder under the app
				// data directory.
				var tempFolder = DorlaTorProcess.GetAppDataDirectory("Sftp_Temp");
				uploader.UploadToSftp(zipFilePath, tempFolder);

				// Only a User run without save-to-disk posts file metadata and reports a ticket.
				// This is the only place in UploadLogs that sets completedStatus to Completed.
				if (!IsSaveToDiskEnabled() && logsMode == LogsCollectionMode.User)
				{
					ReportStatus("LogsCollection_UploadingCollectedData");
					WebApiTroubleshooting webApiTroubleshooting = new WebApiTroubleshooting();
					TroubleshootingFileMeta meta = new TroubleshootingFileMeta()
					{
						Email = deviceContext.UserState?.Email ?? userProfile.UserName,
						Ticket = 0,
						Tenant = userProfile.TenantId,
						FileName = Path.GetFileName(zipFilePath)
					};

					troubleshootingResponse = webApiTroubleshooting.PostFileMeta(meta);

					var result = troubleshootingResponse?.Body?.Message;
					string? ticketNumber = null;
					if (!string.IsNullOrEmpty(result))
					{
						// The ticket is the first '#' followed by digits, kept with its '#':
						// "Created ticket #4821" gives "#4821". With an empty reply or no match,
						// ticketNumber stays null.
						var regEx = new Regex(@"#\d+");
						if (regEx.IsMatch(result))
						{
							ticketNumber = regEx.Match(result).Value;
						}
					}

					ReportStatus("Post logs to support, the ticket number is : " + ticketNumber);
					supportTicket = ticketNumber;
					completedStatus = LogCollectionCompletedStatus.Completed;
				}

				// Service runs attach the request id and a file name built from logFileName to the
				// completion event. User runs send the bare event.
				if (logsMode == LogsCollectionMode.Service)
				{
					eventLog.rBBYbYIRo74(ReportingEvent.BuildEvent("Logs", "support|support|run_troubleshooting_completed")
						.WithContextParam("request_id", logsRequest?.RequestId)
						.WithContextParam("file_name", "https://uploads.example/bundles/" + logFileName + ".zip"));
				}
				else
				{
					eventLog.rBBYbYIRo74(ReportingEvent.BuildEvent("Logs", "support|support|run_troubleshooting_completed"));

				}
			}
			catch (HttpClientException e)
			{
				// On an HTTP failure without save-to-disk, the zip is copied to the user's
				// Documents folder before Cleanup deletes it. logFileName becomes that path so the
				// completion callback carries it. The exception is always rethrown.
				var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Path.GetFileName(zipFilePath));
				if (!IsSaveToDiskEnabled())
				{
					Log.Warn(e, "Saving logs to disk, path " + path + ", ex:");
					File.Copy(zipFilePath, path);
					logFileName = path;
					completedStatus = LogCollectionCompletedStatus.Failed;
				}

				throw;
			}

		}

		private void RunCollection()
		{
			isRunning = true;
			ReportStatus("LogsCollection_StartingJob");

			// The local folder under common application data that receives the zip when
			// save-to-disk is on. It is also passed to the User completion callback.
			var driverZipPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Harmony SASE Logs");

			try
			{
				//reporting
				if (logsMode == LogsCollectionMode.Service)
				{
					eventLog.rBBYbYIRo74(ReportingEvent.BuildEvent("Logs", "support|support|run_troubleshooting_start")
						.WithContextParam("request_id", logsRequest?.RequestId));
				}
				else
				{
					eventLog.rBBYbYIRo74(ReportingEvent.BuildEvent("Logs", "support|support|run_troubleshooting_start"));
				}

				// A single local timestamp, down to the second, appears twice in the file name and
				// is handed to the archiver, so all parts of one run share it.
				var time = DateTime.Now.ToString("yyyyMMddHHmmss");
				// Service runs are tagged with the request id, so RequestId 42 gives "JV42"; User
				// runs get "Agent" plus the timestamp. The name then reads
				// {tenant}-{time}-{user}-{mac}-JV42-{time}.
				var typeSignature = logsMode == LogsCollectionMode.Service
					? $"JV{logsRequest!.RequestId}"
					: $"Agent{time}";

				var macAddress = archiver.rsgYnpPJm7R(deviceContext.DeviceId);

				logFileName = $"{deviceContext.TenantId}-{time}-{userProfile.UserID}-{macAddress}-{typeSignature}-{time}";

				// The zip is a sibling of the temp folder, with the same name plus ".zip".
				tempFolderPath = Path.Combine(((AppPathProvider)(object?)sessionProvider).BF2Cg5RGsA(), "Temp", logFileName);
				zipFilePath = tempFolderPath + ".zip";

				collectors.XROY1clhnVH(tempFolderPath);

				//prepare the logs collection function how to execute command dictionary like
				Dictionary<LogCategory, Action> dictionary = BuildCollectors();

				ApplyGroupPolicyFilter();

				// Collection runs at the lowest thread priority, and the finally block restores
				// Normal before the pool thread is released.
				System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.Lowest;
				//create temp directory for the current log collection
				Directory.CreateDirectory(tempFolderPath);
				//collect logs based in given command dictionary applied by support
				foreach (KeyValuePair<LogCategory, Action> keyValuePair in dictionary)
				{
					RunIfAllowed(keyValuePair.Key, keyValuePair.Value);
					// Cancellation is checked after each category, so a cancelled run stops
					// between collectors.
					if (cancellationSource.IsCancellationRequested)
					{
						break;
					}
				}

				ReportStatus("LogsCollection_CompressingFiles");

				// Archiving happens even after a cancel. The branch below then returns, the
				// finally block skips the upload, and Cleanup deletes the partial files.
				archiver.LvTYnNyNtka(time, zipFilePath, tempFolderPath);

				if (cancellationSource.IsCancellationRequested)
				{
					logFileName = "Canceld";
					completedStatus = LogCollectionCompletedStatus.Cancelled;
					return;
				}

				// With save-to-disk on, the copy overwrites any file of the same name and the run
				// counts as Completed. The upload follows in the finally block.
				if (IsSaveToDiskEnabled())
				{
					// copy packed log into the common logs folder
					Directory.CreateDirectory(driverZipPath);
					string targetFilePath = Path.Combine(driverZipPath, logFileName + ".zip");
					Log.Info("Saving logs to disk, path " + targetFilePath);
					File.Copy(zipFilePath, targetFilePath, true);
					archiver.Rb5YnzkLKWK(targetFilePath);
					completedStatus = LogCollectionCompletedStatus.Completed;
				}
				else
				{
					UploadLogs();
				}
			}
			catch (Exception e)
			{
				// Any exception marks the run Failed and sends a failed event, including an upload
				// error rethrown from UploadLogs. Service runs also add the request id and file
				// name.
				Log.Error(e, "Error in log collection");
				completedStatus = LogCollectionCompletedStatus.Failed;
				if (logsMode == LogsCollectionMode.Service)
				{
					eventLog.rBBYbYIRo74(ReportingEvent.BuildEvent("Logs", "support|support|run_troubleshooting_failed")
						.WithError(String.Empty, e.Message)
						.WithContextParam("request_id", logsRequest?.RequestId)
						.WithContextParam("file_name", logFileName)
					);
				}
				else
				{
					eventLog.rBBYbYIRo74(ReportingEvent.BuildEvent("Logs", "support|support|run_troubleshooting_failed")
						.WithError(String.Empty, e.Message)
					);
				}

			}
			finally
			{
				// In save-to-disk mode, the upload is still attempted after the local copy unless
				// the run was cancelled. Failures there are only logged and do not change the status.
				if (IsSaveToDiskEnabled() && completedStatus != LogCollectionCompletedStatus.Cancelled)
				{
					try
					{
						UploadLogs();
					}
					catch (Exception e)
					{
						Log.Warn(e, "Uploading the logs to S3 server is failed, ex:");
					}
				}
				// Cleanup must come after the upload because it deletes the zip being uploaded.
				Cleanup();

				ReportStatus($"Collecting log is done, mode:{logsMode} status:{completedStatus}");
				System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.Normal;
				if (logsMode == LogsCollectionMode.User)
				{
					// Only User runs get the completion callback, which carries the status, the
					// file name or saved path, the ticket and the local folder.
					GetCallbacks()?.OnLogsCollectionCompleted(new LogsCollectionCompletedArgs(completedStatus, logFileName, supportTicket, driverZipPath));
				}
			}
		}

		/// <summary>
		/// Only stores the value; it takes effect when the next run builds its category map.
		/// </summary>
		private void HandleExtensiveLogsChanged(object? a, bool b)
		{ IsExtensiveLogsCollectionEnabled = b; }

		private void HandleCollectorStatus(object? sender, string a)
		{
			ReportStatus(a);
		}
	}
}
