/*
 * Runs one executable either as a command-line tool that installs, removes, stops or starts its
 * own Windows service, or as that service itself. Main hardens the DLL search order and sets up
 * NLog. It then hands the arguments to the command-line processor, and when that returns false it
 * configures and runs the service. While running, a background task connects an IPC callback
 * client. The other side can use that client to request a stop, and display on/off power events
 * are sent out through it. The static Service and Client fields are shared between the service
 * hooks and those background tasks.
 */
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Logging;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Misc.CommandLine;
using DorlaTor.Core.Native.Power;
using DorlaTor.Core.Native.WindowsService;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.Security;
using NLog;
using NLog.Config;
using Zenrora.CrossSolution.Logging;
using IpcClients;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceHost
{
    class ServiceLauncher
    {
        /// <summary>
        /// Assigned in the static constructor, before Main configures logging; ConfigureLogging
        /// later re-binds it through ReconfigExistingLoggers.
        /// </summary>
        static readonly NLog.Logger Logger;
        /// <summary>
        /// Set only when running as a service; the IPC stop handler reaches it through a
        /// null-conditional call.
        /// </summary>
        static WindowsService Service = null;
        /// <summary>
        /// Assigned from a task started in the starting hook, so it stays null until that task has
        /// run.
        /// </summary>
        static ServiceCallbackHandler Client = null;

        /// <summary>
        /// Maps the four verb names to their handlers; built once in the static constructor.
        /// </summary>
        static readonly CommandLineProcessor CommandLine;

        static LoggingConfiguration ConfigureLogging()
        {
            // These global context values are set before any configuration is loaded, so they are
            // available to the settings applied below.
            NLog.GlobalDiagnosticsContext.Set("logDir", DorlaTorProcess.GetLogsDirectory());
            NLog.GlobalDiagnosticsContext.Set("assemblyVersion", System.Reflection.Assembly.GetEntryAssembly().GetName().Version);
            NLog.GlobalDiagnosticsContext.Set("os", Environment.OSVersion.VersionString);

            var logManagerSetup = LoggingExtensions.AddTaskId(NLog.LogManager.Setup());
            // Starts from an empty configuration bound to the same LogFactory, to which the stored
            // settings and saved level are then applied under the "helper" name.
            logManagerSetup.LoadConfiguration(new LoggingConfiguration(logManagerSetup.LogFactory));

            LogSettings logSettings = new LogSettingsLoader().Load();
            string helperLogLevel = new LogLevelStore().Read();
            NLogSettingsApplier.Apply(NLog.LogManager.Configuration, logSettings, "helper", helperLogLevel);

            // Loggers created earlier, including the static Logger, are re-bound to the
            // configuration just applied.
            NLog.LogManager.ReconfigExistingLoggers();

            return NLog.LogManager.Configuration;
        }

        static bool InstallAndStart(string[] args)
        {
            Logger.Trace("Starting InstallAndStart.");
            // Any existing registration is stopped and deleted first, so creation happens after
            // the old entry is gone.
            StopAndUnInstall(args);
            string svcName = Utils.GetDefaultServiceName();
            int retries = 0;
            //Wait utill the service has been removed from system
            while (ServiceHelper.ServiceExists(svcName))
            {
                Thread.Sleep(1000);
                retries++;
                // Each pass sleeps one second first, so the loop gives up when retries reaches
                // 121, about two minutes, and goes on to creation anyway.
                if (retries > 120)
                {
                    Logger.Warn("Didn't finish stop and uninstall in 120sec.");
                    break;
                }
            }

            //Create Service 
            retries = 0;
            // Strips any quotes already around the path and wraps it in exactly one pair, so a
            // path containing spaces is registered as a single image path.
            string exPath = "\"" + DorlaTorProcess.ExePath.Trim('\"') + "\"";

            // Retries creation once a second while the service is absent; the first successful
            // creation starts the service and returns.
            while (!ServiceHelper.ServiceExists(svcName))
            {
                if (ServiceHelper.CreateService(Utils.GetDefaultServiceName(),
                                                exPath,
                                                ServiceAPIHelper.ServiceType.SERVICE_WIN32_OWN_PROCESS,
                                                ServiceAPIHelper.ServiceStartType.SERVICE_AUTO_START,
                                                ServiceAPIHelper.ServiceError.SERVICE_ERROR_NORMAL))
                {
                    Logger.Info("Service created");
                    ServiceHelper.StartServiceByName(svcName);
                    return true;
                }
                Thread.Sleep(1000);
                retries++;
                if (retries > 120)
                {
                    Logger.Warn("Service creation failed by timeout (120sec)");
                    break;
                }
            }
            // Reached after the creation loop exits without a successful CreateService call; the
            // result is still true.
            return true;
        }
        static bool StopAndUnInstall(string[] args)
        {
            string svcName = Utils.GetDefaultServiceName();
            if (ServiceHelper.ServiceExists(svcName))
            {
                try
                {
                    System.DateTime stopStartedAt = DateTime.Now;
                    Logger.Trace($"StopServiceByName initiated at: {stopStartedAt}");
                    // Requests the stop, then waits up to 120000 ms (two minutes) for the stopped
                    // state whether or not the request was accepted.
                    bool stopRequested = ServiceHelper.StopServiceByName(svcName);
                    Logger.Trace($"StopServiceByName returned {stopRequested}, initiating WaitServiceStopped");

                    bool serviceStopped = ServiceHelper.WaitServiceStopped(svcName, 120000);
                    var stopFinishedAt = DateTime.Now;
                    Logger.Trace($"WaitServiceStopped returned {serviceStopped}, total time (seconds) of stopping service: {(stopFinishedAt - stopStartedAt).TotalSeconds}");
                }
                catch (Exception ex)
                {
                    Logger.Warn("StopAndUninstall unexpected exception catched: " + ex.Message);
                    // The exception is rethrown after logging, but the finally block still deletes
                    // the service before it propagates.
                    throw;
                }
                finally
                {
                    Logger.Trace("Initiate DeleteService");
                    // Deletion runs whether stopping succeeded, timed out or threw.
                    bool serviceDeleted = ServiceHelper.DeleteService(svcName);
                    Logger.Trace($"DeleteService returned {serviceDeleted}");
                }
            }
            // Also true when no service was registered at all.
            return true;
        }
        static bool Stop(string[] args)
        {
            string svcName = Utils.GetDefaultServiceName();
            // Waits up to five seconds, and only when the stop request was accepted; the outcome
            // of the wait is not checked.
            if (ServiceHelper.StopServiceByName(svcName))
            {
                ServiceHelper.WaitServiceStopped(svcName, 5000);
            }
            return true;
        }
        static bool Start(string[] args)
        {
            string svcName = Utils.GetDefaultServiceName();
            // Starts the service only if it reaches the stopped state within five seconds;
            // otherwise nothing is done.
            if (ServiceHelper.WaitServiceStopped(svcName, 5000))
            {
                ServiceHelper.StartServiceByName(svcName);
            }
            return true;
        }

        /// <summary>
        /// Calls NotifyDisplayStatusChange on the peer through IPowerNotifications, named as a
        /// string; every exception is caught and logged here, so it completes without throwing to
        /// its caller.
        /// </summary>
        static async Task NotifiyDisplayStatusChangeAsync(uint displayStatus)
        {
            try
            {
                await Client?.SendCallAsync(typeof(IPowerNotifications), "NotifyDisplayStatusChange", displayStatus);
                Logger.Info($"Display status notification sent");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Failed to send display status notification. Display status: {displayStatus}");
            }
        }

        static bool ConfigureAndRunService()
        {
            try
            {
                // All hooks are registered on the instance before Run is called.
                Service = new WindowsService(Utils.GetDefaultServiceName());

                Service.WhenStarting(() =>
                {
                    Logger.Info("Service is starting");

                    // The IPC connection is made on a thread-pool task, so the starting hook
                    // returns without waiting for ConnectAsync.
                    Task.Run(async () =>
                    {
                        Client = new ServiceCallbackHandler();

                        // Registered before ConnectAsync, so the stop handler exists as soon as
                        // the connection is up.
                        Client.RegisterHandler(
                            CommandId.ServiceStopRequest,
                            delegate (object[] args)
                            {
                                // Stopping runs on its own task, so the IPC callback returns
                                // without waiting for the service to stop.
                                Task.Run(() =>
                                {
                                    Logger.Info("Stop request received, stopping service");
                                    Service?.Stop();
                                });
                            }
                        );

                        await Client.ConnectAsync();
                    });
                });

                Service.WhenStarted(() =>
                {
                    Logger.Info("Service is running");
                });

                Service.WhenStopping(() =>
                {
                    Logger.Info("Service is stopping");
                });

                Service.WhenSessionChanged((id, ptr) =>
                {
                    Logger.Info("Session changed");
                });

                Service.WhenPowerEvent((eventType, pbSetting, dataSize, dataPtr) =>
                {
                    Logger.Info("Power event received");

                    // Only console display-state setting changes are acted on; every other power
                    // event is just logged.
                    PBT_POWER_BROADCAST_TYPE broadcastType = eventType.ToPowerBroadcastType();

                    if (broadcastType == PBT_POWER_BROADCAST_TYPE.PBT_POWERSETTINGCHANGE &&
                        pbSetting.Equals(PowerSettingsNotifications.GUID_CONSOLE_DISPLAY_STATE))
                    {
                        // The payload must be exactly one 32-bit value, 4 bytes; the signed read
                        // is cast to uint, keeping the raw bits.
                        if (dataSize == Marshal.SizeOf(typeof(UInt32)))
                        {
                            uint displayStatus = (uint)Marshal.ReadInt32(dataPtr);

                            Logger.Info($"Power event: display status: {displayStatus}");

                            // Sent on a separate task so the power-event hook does not wait for
                            // the IPC call.
                            Task.Run(async () =>
                            {
                                try
                                {
                                    await NotifiyDisplayStatusChangeAsync(displayStatus);
                                }
                                catch (IpcDisconnectedException)
                                {
                                    Logger.Warn("IPC client got disconnected, will retry sending...");
                                    // retry one more time to send the notification
                                    try
                                    {
                                        await NotifiyDisplayStatusChangeAsync(displayStatus);
                                    }
                                    catch (Exception retryException)
                                    {
                                        Logger.Error(retryException, "Failed to send display status notification (2)");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Error(ex, "Exception when notifying about display status change");
                                }
                            });
                        }
                        else
                        {
                            Logger.Warn($"Power event: unexpected data size. Expected {Marshal.SizeOf(typeof(UInt32))}. Received {dataSize}");
                        }
                    }
                });

                // Returns Run's result; any exception thrown while setting up hooks or running is
                // logged and turned into false.
                bool result = Service.Run();
                return result;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Runs before Main, so the logger and the command table exist before any arguments are
        /// processed.
        /// </summary>
        static ServiceLauncher()
        {
            Logger = LogManager.GetCurrentClassLogger();
            CommandLine = new CommandLineProcessor(new[]
            {
                new Tuple<string, CommandLineHandler>("installAndStart", InstallAndStart),
                new Tuple<string, CommandLineHandler>("stopAndUninstall", StopAndUnInstall),
                new Tuple<string, CommandLineHandler>("stop", Stop),
                new Tuple<string, CommandLineHandler>("start", Start),
            });
        }

        static void Main(string[] args)
        {
            // Applied before anything else runs; its error code is kept and only logged once
            // logging is configured.
            int hardeningResult = DllSearchOrderHardening.Apply();

            ConfigureLogging();

            // Writes an empty entry to the "starts.header" logger, marking each process start in
            // the log.
            LogManager.GetLogger("starts.header").Info("");

            if (hardeningResult != 0)
            {
                Logger.Warn($"DllSearchOrderHardening: failed with error code {hardeningResult}");
            }

            // When ProcessCommands returns true the process ends after the handled verb; otherwise
            // it runs as the service.
            if (CommandLine.ProcessCommands(args))
            {
                Logger.Trace("Command line arguments processed successfully");
            }
            else if (!ConfigureAndRunService())
            {
                Logger.Error("Failed to configure or start the service");
            }
        }
    }
}
