/*
 * Entry point that either handles a service-management command or runs the host as a Windows
 * service. Main applies DLL search-order hardening and configures logging. If the arguments match
 * a command, it runs that command and exits; otherwise it runs the service. When the service
 * starts, a session starts on a background task, and a failed start stops the service. The
 * session's shutdown callback also stops the service, so a watched client exit ends it. When
 * stopping, the service waits briefly for initialization and then disposes the session; static
 * fields share this state across the lifecycle callbacks.
 */
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Native.WindowsService;
using DorlaTor.Core.Misc.CommandLine;
using DorlaTor.Core.Logging;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Native.Services;
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using VpnHostLifecycle;
using Zenrora.CrossSolution.Logging;
using DorlaTor.Core.Security;
using ControllerWatchdog;
using System.Diagnostics;
using NLog.Config;
using NLog.Targets;
using NLog.Layouts;

namespace WindowsServiceHost
{
	internal class ServiceProgram
	{
		/// <summary>
		/// The global context values are set before any configuration loads, so layouts that use
		/// them can resolve. A console target is added only in interactive runs. Loaded settings
		/// and the effective startup level are then applied under the name "vpnhost".
		/// ReconfigExistingLoggers makes loggers created earlier, such as the static Log fields,
		/// follow the new rules. Main ignores the returned value.
		/// </summary>
		private static LoggingConfiguration ConfigureLogging()
		{
			GlobalDiagnosticsContext.Set("logDir", DorlaTorProcess.GetLogsDirectory());
			GlobalDiagnosticsContext.Set("assemblyVersion", Assembly.GetEntryAssembly().GetName().Version);
			GlobalDiagnosticsContext.Set("os", Environment.OSVersion.VersionString);
			ISetupBuilder setupBuilder = LogManager.Setup().AddTaskId();
			LoggingConfiguration loggingConfiguration = new LoggingConfiguration(setupBuilder.LogFactory);
			if (Environment.UserInteractive)
			{
				ColoredConsoleTarget target = new ColoredConsoleTarget("console")
				{
					Layout = "${date:format=HH\\:mm\\:ss} | ${level} | ${message} ${exception:format=tostring}"
				};
				loggingConfiguration.AddTarget(target);
				loggingConfiguration.LoggingRules.Add(new LoggingRule("*", LogLevel.Trace, target));
			}
			setupBuilder.LoadConfiguration(loggingConfiguration);
			LogSettings logSettings = new LogSettingsLoader().Load();
			string effectiveStartupLevel = LogLevelResolver.GetEffectiveStartupLevel(new LogLevelStore());
			NLogSettingsApplier.Apply(LogManager.Configuration, logSettings, "vpnhost", effectiveStartupLevel);
			LogManager.ReconfigExistingLoggers();
			return LogManager.Configuration;
		}

		/// <summary>
		/// Removes any existing service, then polls once a second for up to about 120 seconds until
		/// it is gone. It then retries creating a demand-start, own-process service for about the
		/// same time and starts it once creation succeeds. Every path returns true; timeouts are
		/// only logged.
		/// </summary>
		private static bool InstallAndStart(string[] args)
		{
			ServiceProgram.Log.Trace("Starting InstallAndStart");
			ServiceProgram.StopAndUninstall(args);
			string defaultServiceName = Utils.GetDefaultServiceName();
			int attempts = 0;
			while (ServiceHelper.ServiceExists(defaultServiceName))
			{
				Thread.Sleep(1000);
				attempts++;
				if (attempts > 120)
				{
					ServiceProgram.Log.Warn("Didn't finish stop and uninstall in 120sec.");
					break;
				}
			}
			// Quotes are trimmed and then added back, so an already quoted path is not
			// double-quoted and a path with spaces stays one argument.
			string binPath = "\"" + DorlaTorProcess.ExePath.Trim(new char[]
			{
				'"'
			}) + "\"";
			attempts = 0;
			while (!ServiceHelper.ServiceExists(defaultServiceName))
			{
				bool serviceCreated = ServiceHelper.CreateService(defaultServiceName, binPath, ServiceAPIHelper.ServiceType.SERVICE_WIN32_OWN_PROCESS, ServiceAPIHelper.ServiceStartType.SERVICE_DEMAND_START, ServiceAPIHelper.ServiceError.SERVICE_ERROR_NORMAL, null, null);
				if (serviceCreated)
				{
					ServiceProgram.Log.Info("Service created");
					ServiceHelper.StartServiceByName(defaultServiceName);
					break;
				}
				Thread.Sleep(1000);
				attempts++;
				if (attempts > 120)
				{
					ServiceProgram.Log.Warn("Service creation failed by timeout (120sec)");
					break;
				}
			}
			return true;
		}

		/// <summary>
		/// Does nothing when the service does not exist. Stop and wait results are only traced. The
		/// finally block deletes the service even if stopping throws, and that exception is
		/// rethrown after logging.
		/// </summary>
		private static bool StopAndUninstall(string[] args)
		{
			string defaultServiceName = Utils.GetDefaultServiceName();
			if (!ServiceHelper.ServiceExists(defaultServiceName))
			{
				return true;
			}
			bool result;
			try
			{
				bool stopRequested = ServiceHelper.StopServiceByName(defaultServiceName);
				ServiceProgram.Log.Trace("StopServiceByName returned {Result}", stopRequested);
				bool serviceStopped = ServiceHelper.WaitServiceStopped(defaultServiceName, 120000);
				ServiceProgram.Log.Trace("WaitServiceStopped returned {Result}", serviceStopped);
			}
			catch (Exception ex)
			{
				ServiceProgram.Log.Warn(ex, "StopAndUninstall unexpected exception");
				throw;
			}
			finally
			{
				bool serviceDeleted = ServiceHelper.DeleteService(defaultServiceName);
				ServiceProgram.Log.Trace("DeleteService returned {Result}", serviceDeleted);
			}
			result = true;
			return result;
		}

		/// <summary>
		/// Waits up to 5 seconds for the stop, and only when the stop request succeeded.
		/// </summary>
		private static bool StopService(string[] args)
		{
			string defaultServiceName = Utils.GetDefaultServiceName();
			if (ServiceHelper.StopServiceByName(defaultServiceName))
			{
				ServiceHelper.WaitServiceStopped(defaultServiceName, 5000);
			}
			return true;
		}

		/// <summary>
		/// Starts the service only if it reports stopped within 5 seconds.
		/// </summary>
		private static bool StartService(string[] args)
		{
			string defaultServiceName = Utils.GetDefaultServiceName();
			if (ServiceHelper.WaitServiceStopped(defaultServiceName, 5000))
			{
				ServiceHelper.StartServiceByName(defaultServiceName);
			}
			return true;
		}

		/// <summary>
		/// Returns the result of service.Run, or false if setup or Run throws.
		/// </summary>
		private static bool RunService()
		{
			bool result;
			try
			{
				ServiceProgram.service = new WindowsService(Utils.GetDefaultServiceName());
				ServiceProgram.service.WhenStarting(delegate()
				{
					ServiceProgram.Log.Info("Service is starting");
					ServiceProgram.session = new VpnHostSession(delegate
					{
						ServiceProgram.service.Stop();
					});
					// StartAsync runs on the thread pool, so WhenStarting returns without waiting
					// for the pipe to become ready.
					ServiceProgram.initializationTask = Task.Run(async delegate()
					{
						await ServiceProgram.session.StartAsync();
					});
					// Runs only when initialization faults. If stopping the service also throws,
					// the process exits with code 1.
					ServiceProgram.initializationTask.ContinueWith(delegate(Task initTask)
					{
						ServiceProgram.Log.Fatal(initTask.Exception, "VpnHost initialization failed; stopping the service");
						try
						{
							WindowsService runningService = ServiceProgram.service;
							if (runningService != null)
							{
								runningService.Stop();
							}
						}
						catch (Exception stopException)
						{
							ServiceProgram.Log.Error(stopException, "Service stop after failed initialization did not complete; exiting");
							Environment.Exit(1);
						}
					}, TaskContinuationOptions.OnlyOnFaulted);
				}).WhenStarted(delegate()
				{
					ServiceProgram.Log.Info("Service is running");
				}).WhenStopping(delegate()
				{
					ServiceProgram.Log.Info("Service is stopping");
					try
					{
						Task pendingInitialization = ServiceProgram.initializationTask;
						// Wait returns false after 5 seconds, giving true here; a null task counts
						// as finished. A faulted task makes Wait throw, and the catch below
						// handles it.
						bool initializationStillRunning = !(pendingInitialization?.Wait(TimeSpan.FromSeconds(5.0)) ?? true);
						if (initializationStillRunning)
						{
							ServiceProgram.Log.Warn(string.Format("VpnHost initialization still running after {0}s stop wait", 5));
						}
					}
					catch (Exception ex)
					{
						ServiceProgram.Log.Warn(ex, "VpnHost initialization did not complete before stop");
					}
					// The session is null if the starting callback never ran, so disposal is
					// skipped.
					IDisposable activeSession = ServiceProgram.session;
					if (activeSession != null)
					{
						activeSession.Dispose();
					}
				});
				result = ServiceProgram.service.Run();
			}
			catch (Exception ex)
			{
				ServiceProgram.Log.Error(ex, "Failed to configure or start the service");
				result = false;
			}
			return result;
		}

		private static void Main(string[] args)
		{
			// Hardening runs before logging is set up; its error code is logged only after
			// ConfigureLogging.
			int hardeningError = DllSearchOrderHardening.Apply();
			ServiceProgram.ConfigureLogging();
			LogManager.GetLogger("starts.header").Info("");
			if (hardeningError != 0)
			{
				ServiceProgram.Log.Warn("DllSearchOrderHardening: failed with error code {ErrorCode}", new object[]
				{
					hardeningError
				});
			}
			// A matched command is handled, and the process exits without running the service.
			bool commandsProcessed = ServiceProgram.CommandProcessor.ProcessCommands(args);
			if (commandsProcessed)
			{
				ServiceProgram.Log.Trace("Command line arguments processed successfully");
				return;
			}
			bool serviceFailed = !ServiceProgram.RunService();
			if (serviceFailed)
			{
				ServiceProgram.Log.Error("Failed to configure or start the service");
			}
		}

		private static readonly Logger Log = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Maps each command-line word to its handler; every handler returns true.
		/// </summary>
		private static readonly CommandLineProcessor CommandProcessor = new CommandLineProcessor(new Tuple<string, CommandLineHandler>[]
		{
			new Tuple<string, CommandLineHandler>("installAndStart", new CommandLineHandler(ServiceProgram.InstallAndStart)),
			new Tuple<string, CommandLineHandler>("stopAndUninstall", new CommandLineHandler(ServiceProgram.StopAndUninstall)),
			new Tuple<string, CommandLineHandler>("stop", new CommandLineHandler(ServiceProgram.StopService)),
			new Tuple<string, CommandLineHandler>("start", new CommandLineHandler(ServiceProgram.StartService))
		});

		/// <summary>
		/// Written in WhenStarting and read by the shutdown callback, the failure continuation and
		/// WhenStopping.
		/// </summary>
		private static WindowsService service = null;

		private static VpnHostSession session = null;

		private static Task initializationTask = null;
	}
}
