/*
 * Acts as the single executable both for a Windows service and for that service's setup commands.
 * Main first applies DLL search-order hardening and builds the NLog configuration. It then
 * dispatches on the first argument to install, uninstall, start, stop, export or data-removal
 * routines, each of which ends through return or Environment.Exit with a Windows error code; with
 * no arguments it runs the service host. InstallAndStart and StopAndUninstall drive the other
 * commands by launching this same executable as hidden child processes, and also drive the helper
 * service executable and the VPN host service. The service path loads embedded DLL resources, then
 * builds a generic host with NLog, a Windows service lifetime and a background hosted service.
 */
using Agent.Host;
using ConfigurationExport;
using HostedServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using NLog;
using NLog.Config;
using NLog.Extensions.Logging;
using NLog.Layouts;
using NLog.Targets;
using Zenrora.CrossSolution.Logging;
using PreLoginAgent;
using DorlaTor.Core;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Security;
using ServiceHost;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using WindowsServiceHost;

namespace AlveDor
{
    static class ServiceProgram
    {
        /// <summary>
        /// Windows error codes used as the process exit code, so a launching process can tell an
        /// already-running service, an abort, an existing registration and a missing service apart.
        /// </summary>
        private const int ErrorServiceAlreadyRunning = 1056;
        private const int ErrorProcessAborted = 1067;
        private const int ErrorServiceAlreadyRegistered = 1242;
        private const int ErrorServiceNotFound = 1243;

        /// <summary>
        /// Probes the local machine, then the domain, then an application directory, and returns
        /// the first match. A lookup failure in any context, such as an unreachable domain, is
        /// swallowed so the next context is tried; null means no context found the user.
        /// </summary>
        private static UserPrincipal TryGetUserPrincipal(string username)
        {
            foreach (var contextType in new[] { ContextType.Machine, ContextType.Domain, ContextType.ApplicationDirectory })
            {
                try
                {
                    var user = UserPrincipal.FindByIdentity(new PrincipalContext(contextType), username);
                    if (user != null)
                        return user;
                }
                catch
                {
                }
            }
            return null;
        }
        static void Main(string[] args)
        {
            // Runs before logging is configured; a nonzero result is held until a logger exists
            // and is then logged, but it does not stop startup.
            int dllSearchOrderLockResult = DllSearchOrderHardening.Apply();

            var loggingConfiguration = ConfigureLogging();

            // Writes an empty entry through the 'starts.header' logger, marking each process start
            // in whatever target that logger name is routed to.
            LogManager.GetLogger("starts.header").Info("");

            var logger = LogManager.GetCurrentClassLogger();

            if (dllSearchOrderLockResult != 0)
            {
                logger.Error($"DllSearchOrderHardening: failed with error code {dllSearchOrderLockResult}");
            }

            // Only args[0] selects the command, compared case-insensitively; further arguments
            // such as -servicename: or -clearProfile are read by the handlers. An unrecognised
            // first argument falls through to running the service, the same as no arguments.
            if (args.Length > 0)
            {
                if ("installAndStart".Equals(args[0], StringComparison.OrdinalIgnoreCase))
                {
                    logger.Debug("Calling InstallAndStart with args : " + args[0]);
                    InstallAndStart(args);
                    logger.Debug("Return form InstallAndStart");
                    return;
                }
                else if ("stopAndUninstall".Equals(args[0], StringComparison.OrdinalIgnoreCase))
                {
                    logger.Debug("Calling StopAndUninstall with args : " + args[0]);
                    StopAndUninstall(args);
                    // Reached only when StopAndUninstall did not call Environment.Exit, so the
                    // OpenVPN processes and the pre-login provider are removed only after a
                    // completed stop and uninstall.
                    KillOpenVpn();
                    PreLoginService.UninstallPlap();
                    logger.Debug("Return from StopAndUninstall");
                    return;
                }
                else if ("removeData".Equals(args[0], StringComparison.OrdinalIgnoreCase))
                {
                    logger.Debug("Calling removeData with args : " + args[0]);
                    RemoveData(args);
                    logger.Debug("Return from RemoveData");
                    return;
                }
                else if ("stop".Equals(args[0], StringComparison.OrdinalIgnoreCase))
                {
                    logger.Debug("Calling ServiceStopHandler.SignalStopService with args : " + args[0]);
                    // Passes true only when -clearProfile appears as a separate argument anywhere
                    // in args, matched exactly.
                    ServiceStopCoordinator.SignalServiceStop(args.Contains("-clearProfile"));
                    logger.Debug("Return from ServiceStopHandler.SignalStopService");
                    return;
                }
                else if ("exportConfig".Equals(args[0], StringComparison.OrdinalIgnoreCase))
                {
                    logger.Debug("Calling ExportConfig with args : " + args[0]);
                    ExportConfig();
                    logger.Debug("Return from ExportConfig");
                    return;
                }
                else if ("install".Equals(args[0], StringComparison.OrdinalIgnoreCase))
                {
                    Install(args);
                    return;
                }
                else if ("uninstall".Equals(args[0], StringComparison.OrdinalIgnoreCase))
                {
                    Uninstall(args);
                    return;
                }
                else if ("start".Equals(args[0], StringComparison.OrdinalIgnoreCase))
                {
                    // With no -servicename: argument, or an empty value after the prefix, the
                    // default service name is used.
                    var serviceName = ExtractServiceNameArg(args);

                    if (!ServiceHelper.StartServiceByName(serviceName))
                    {
                        logger.Error("StartServiceByName failed for " + serviceName);
                        // Exit code 1067 reports the failed start; a successful start falls
                        // through to return with exit code 0.
                        Environment.Exit(ErrorProcessAborted);
                    }
                    return;
                }
            }
            logger.Debug("Main was start with no args");
            // The logging configuration built above is handed to the host, so
            // Microsoft.Extensions.Logging writes through the same NLog targets.
            Service(loggingConfiguration);
        }

        private static void Service(LoggingConfiguration config)
        {
            // Registers the embedded-DLL resolver before the host and its services are built, so
            // dependencies packed as resources can be resolved when first needed.
            AssemblyResolver();

            var logger = LogManager.GetCurrentClassLogger();
            var startsLogger = LogManager.GetLogger("starts");
            // The same startup facts go both to this class's logger and to the 'starts' logger.
            foreach (var log in new[] { logger, startsLogger })
            {
                log.Info(
                    $"Assembly.Version is {typeof(ServiceProgram).Assembly.GetName().Version}");
                log.Info(
                    $"Assembly.FullName is {typeof(ServiceProgram).Assembly.FullName}");
                log.Debug($"Product name = {DorlaTorProcess.ProductName}");
                log.Debug($"Exe dir  = {DorlaTorProcess.ExeDir}");
                log.Debug(CpuInfo.GetInfoDescription());
            }

            var builder = Host.CreateApplicationBuilder();
            // Default providers are removed so host log output goes only through NLog with the
            // configuration from ConfigureLogging.
            builder.Logging.ClearProviders();
            builder.Logging.AddNLog(config);
            builder.Services.AddWindowsService(options =>
            {
                options.ServiceName = Utils.GetDefaultServiceName();
            });
            builder.Services.AddSingleton<ServiceHost2>();
            builder.Services.AddHostedService<BackgroundConnectService>();

            // Added only when running under the Service Control Manager. As the later
            // IHostLifetime registration after AddWindowsService, it is the one the container
            // resolves; run interactively, the host keeps its default lifetime.
            if (WindowsServiceHelpers.IsWindowsService())
            {
                builder.Services.AddSingleton<IHostLifetime, ServiceHostLifetime>();
            }

            // Blocks until the host shuts down.
            builder.Build().Run();
        }

        static void Install(string[] args)
        {
            var logger = LogManager.GetCurrentClassLogger();

            var serviceName = ExtractServiceNameArg(args);
            // Example: '-servicename:Other' yields 'Other', which differs from the default and
            // aborts with 1067 before any service is touched. No name argument yields the default
            // name and proceeds.
            if (serviceName != Utils.GetDefaultServiceName())
            {
                logger.Error($"Custom service name '{serviceName}' is not supported; the service runs under the default name only. Aborting install.");
                Environment.Exit(ErrorProcessAborted);
                return;
            }
            if (ServiceHelper.ServiceExists(serviceName))
            {
                // An existing registration is reported with 1242 and left unchanged.
                Environment.Exit(ErrorServiceAlreadyRegistered);
            }
            else
            {
                // Quotes already around the executable path are trimmed and exactly one pair is
                // added, so a path with spaces reaches the service entry as one token.
                var path = $"\"{DorlaTorProcess.ExePath.Trim('"')}\"";
                // Registers an own-process, auto-start service with normal error handling.
                var serviceCreated = ServiceHelper.CreateService(serviceName, path,
                    ServiceAPIHelper.ServiceType.OwnProcess,
                    ServiceAPIHelper.ServiceStartType.AutoStart,
                    ServiceAPIHelper.ServiceError.Normal,
                    serviceName
                    , null
                    );

                if (!serviceCreated)
                {
                    logger.Error("CreateService failed for " + serviceName);
                    Environment.Exit(ErrorProcessAborted);
                    return;
                }

                // 24 * 60 * 60 = 86400 seconds, passed to the recovery configuration.
                const uint oneDaySeconds = 24 * 60 * 60;
                var recovered = ServiceHelper.SetServiceRecoveryConfiguration(serviceName, oneDaySeconds);
                if (recovered)
                {
                    logger.Info($"SetServiceRecoveryConfiguration -> {recovered}");
                }
                else
                {
                    // A service without its recovery configuration is deleted again, so a failed
                    // install leaves nothing registered. If that delete itself fails, the failure
                    // is only logged and the exit code is still 1067.
                    logger.Error("SetServiceRecoveryConfiguration failed for " + serviceName +
                        "; rolling back the created service and failing install.");
                    if (!ServiceHelper.DeleteService(serviceName))
                    {
                        logger.Error("Rollback DeleteService failed for " + serviceName +
                            " after recovery-config failure.");
                    }
                    Environment.Exit(ErrorProcessAborted);
                    return;
                }
            }
        }

        /// <summary>
        /// Unlike Install, any -servicename: value is accepted here. A missing service exits with
        /// 1243, a failed delete exits with 1067, and success returns normally with 0.
        /// </summary>
        private static void Uninstall(string[] args)
        {
            var serviceName = ExtractServiceNameArg(args);

            if (!ServiceHelper.ServiceExists(serviceName))
            {
                Environment.Exit(ErrorServiceNotFound);
            }
            else
            {
                if (!ServiceHelper.DeleteService(serviceName))
                {
                    LogManager.GetCurrentClassLogger().Error("DeleteService failed for " + serviceName);
                    Environment.Exit(ErrorProcessAborted);
                }
            }
        }

        private static void AssemblyResolver()
        {
            // Keys are full manifest resource names ending in .dll. The resolver below looks up
            // simple name plus '.dll', so only resources whose manifest name has exactly that form
            // can be matched.
            var assemblies = new Dictionary<string, Assembly>();
            var thisAssembly = Assembly.GetExecutingAssembly();
            var allResourses = thisAssembly.GetManifestResourceNames().Where(n => n.EndsWith(".dll"));
            foreach (var resource in allResourses)
            {
                using (var stream = thisAssembly.GetManifestResourceStream(resource))
                {
                    if (stream == null) continue;
                    // Each resource is read whole into memory and loaded from bytes; a resource
                    // that fails to load is skipped and so is never resolved.
                    var assemblyData = new byte[stream.Length];
                    stream.Read(assemblyData, 0, assemblyData.Length);

                    try
                    {
                        assemblies.Add(resource, Assembly.Load(assemblyData));
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            AppDomain.CurrentDomain.AssemblyResolve +=
                (sender, args) =>
                {
                    var assemblyName = new AssemblyName(args.Name);

                    var assemblyNameDll = string.Format("{0}.dll", assemblyName.Name);
                    if (assemblies.ContainsKey(assemblyNameDll))
                    {
                        return assemblies[assemblyNameDll];
                    }
                    return null;
                };
        }

        /// <summary>
        /// Reports whether a service by this name exists, because reading Status throws
        /// InvalidOperationException when it doesn't. As a side effect, the current status is
        /// written to the console.
        /// </summary>
        private static bool ServiceStatus(string serviceName)
        {
            var sc = new System.ServiceProcess.ServiceController(serviceName);

            try
            {
                Console.WriteLine(sc.Status);
            }
            catch (System.InvalidOperationException)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Acts as a reinstall: an existing default service is first stopped and removed, and if it
        /// still exists afterwards the process exits with 1067.
        /// </summary>
        private static void InstallAndStart(string[] args)
        {
            var logger = LogManager.GetCurrentClassLogger();
            logger.Debug("Starting InstallAndStart.");
            var serviceName = Utils.GetDefaultServiceName();
            if (ServiceStatus(serviceName))
            {
                StopAndUninstall(args);
                if (ServiceStatus(serviceName))
                {
                    logger.Debug("Failed to stop and uninstall.");
                    Environment.Exit(ErrorProcessAborted);
                    return;
                }
            }

            // Each pass runs the install child and then the start child with bounded waits. The
            // loop ends only once the default service is found.
            while (!ServiceStatus(serviceName))
            {
                // Passes the default service name to the install and start children, because
                // the install child accepts only the default name.
                args[0] = "install";
                using (var process1 = Process.Start(CreateStartInfo(DorlaTorProcess.ExePath, $"install -servicename:{serviceName}")))
                {
                    // Waits up to 30 seconds for the install child; the result of the wait is not
                    // checked, and the start step runs either way.
                    process1.WaitForExit(30000);
                }
                var startArg = "-servicename:" + serviceName;
                using (var process2 = Process.Start(CreateStartInfo(DorlaTorProcess.ExePath, $"start {startArg}")))
                {
                    if (!process2.WaitForExit(5000))
                    {
                        logger.Warn("Failed waiting for the service process to exit");
                    }
                }
            }
            // Once the main service exists, the helper executable runs its own installAndStart,
            // then the pre-login provider and the demand-start VPN host service are set up. VPN
            // host registration is skipped if that service already exists, and a failure to create
            // it exits with 1067.
            if (ServiceStatus(Utils.GetDefaultServiceName()))
            {
                var infoStart =
                    CreateStartInfo(DorlaTorProcess.HelperServiceExePath, "installAndStart");
                using (var process = Process.Start(infoStart))
                {
                    if (!process.WaitForExit(5000))
                    {
                        logger.Warn("Failed waiting for helper service to install");
                    }
                    PreLoginService.InstallPlapIfNeeded();
                    if (!ServiceHelper.ServiceExists(DorlaTorProcess.VpnHostServiceName))
                    {
                        var vpnHostPath = $"\"{DorlaTorProcess.VpnHostExePath.Trim('"')}\"";
                        if (!ServiceHelper.CreateService(DorlaTorProcess.VpnHostServiceName, vpnHostPath,
                            ServiceAPIHelper.ServiceType.OwnProcess,
                            ServiceAPIHelper.ServiceStartType.DemandStart,
                            ServiceAPIHelper.ServiceError.Normal,
                            null
                            , null
                            ))
                        {
                            logger.Error("CreateService failed for " + DorlaTorProcess.VpnHostServiceName);
                            Environment.Exit(ErrorProcessAborted);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Exports only when the default service is reported stopped; otherwise it exits with 1056.
        /// A write failure is logged with its exception and exits with 1067.
        /// </summary>
        private static void ExportConfig()
        {
            var logger = LogManager.GetCurrentClassLogger();
            if (!ServiceHelper.CheckServiceState(Utils.GetDefaultServiceName(), ServiceAPIHelper.ServiceState.Stopped))
            {
                logger.Error("ExportConfig: refusing to export unless the service is stopped");
                Environment.Exit(ErrorServiceAlreadyRunning);
                return;
            }

            var exportPath = DorlaTor.Core.Updater.DowngradeConstants.GetExportPath(DorlaTorProcess.ProductName);
            try
            {
                ConfigurationExporter.ExportToFile(exportPath);
                logger.Info("ExportConfig: export written to " + exportPath);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "ExportConfig: failed to write the export file");
                Environment.Exit(ErrorProcessAborted);
            }
        }

        /// <summary>
        /// Each step has its own try so a failed logout still lets the app data be deleted. Errors
        /// are logged, not rethrown, so neither failure changes the exit code.
        /// </summary>
        static void RemoveData(string[] args)
        {
            var logger = LogManager.GetCurrentClassLogger();
            logger.Debug("Starting RemoveData");
            try
            {
                try
                {
                    ServiceHost2.LogoutOnUninstall();
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "LogoutdeviceOnUninstall failed");
                }
                try
                {
                    ServiceStopCoordinator.DeleteServiceAppData();
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "ClearServiceProfile failed");
                }
            }
            finally
            {
                logger.Debug("RemoveData finished");
            }
        }

        private static void StopAndUninstall(string[] args)
        {
            // Holds the whole '-servicename:...' argument, prefix included, so it can be forwarded
            // unchanged to the stop and uninstall children; it is empty when absent.
            var serviceName = GetServiceNameArg(args) ?? string.Empty;
            var processName = DorlaTorProcess.ExeName;
            var pid = Process.GetCurrentProcess().Id;
            // Checks for a service named after the executable; if none exists, the process exits
            // with 1243 before anything is stopped.
            if (!ServiceStatus(processName))
            {
                Environment.Exit(ErrorServiceNotFound);
                return;
            }
            // The stop child is not awaited directly. Instead, every other process with this
            // executable's name, the stop child included, is awaited for up to 10 seconds, with
            // this process excluded by id. If any is still running, the process exits with 1067
            // and nothing is uninstalled.
            Process.Start(CreateStartInfo(DorlaTorProcess.ExePath, $"stop {serviceName}"));
            if (!Task.WaitAll(Process.GetProcessesByName(processName)
                .Where(p => p.Id != pid)
                .Select(p => p.WaitForExitAsync()).ToArray(), 10000))
            {
                Environment.Exit(ErrorProcessAborted);
            }
            else
            {
                // The uninstall child and then the helper's stopAndUninstall each get up to 5
                // seconds, and the results of those waits are not checked. A failed deletion of
                // the VPN host service is only logged.
                using (var process = Process.Start(CreateStartInfo(DorlaTorProcess.ExePath, $"uninstall {serviceName}")))
                {
                    process.WaitForExit(5000);
                }
                using (var process = Process.Start(CreateStartInfo(DorlaTorProcess.HelperServiceExePath,
                    $"stopAndUninstall")))
                {
                    process.WaitForExit(5000);
                    if (!ServiceHelper.DeleteService(DorlaTorProcess.VpnHostServiceName))
                    {
                        LogManager.GetCurrentClassLogger().Error("DeleteService failed for " + DorlaTorProcess.VpnHostServiceName);
                    }
                }
            }
        }

        /// <summary>
        /// Kills each process named exactly 'openvpn' whose main module path equals the product's
        /// OpenVPN path, so OpenVPN processes started from other paths keep running.
        /// </summary>
        private static void KillOpenVpn()
        {
            var openVpnExePath = DorlaTorProcess.OpenVpnExePath;
            foreach (var process in Process.GetProcesses())
            {
                if (process.ProcessName.Equals("openvpn") && process.MainModule.FileName.Equals(openVpnExePath))
                {
                    process.Kill();
                }
            }
        }

        /// <summary>
        /// Returns the first argument starting with -servicename: (case-insensitive), with the
        /// prefix included, or null when there is none.
        /// </summary>
        private static string? GetServiceNameArg(string[] args)
            => args.FirstOrDefault(arg => arg.StartsWith("-servicename:", StringComparison.OrdinalIgnoreCase));

        private static string ExtractServiceNameArg(string[] args)
        {
            // Example: '-servicename:Foo' gives 'Foo'. '-servicename:' gives an empty string,
            // which, like a missing argument, falls back to the default name.
            var arg = GetServiceNameArg(args)?.Substring("-servicename:".Length);
            return string.IsNullOrEmpty(arg) ? Utils.GetDefaultServiceName() : arg;
        }

        /// <summary>
        /// Starts the child through the shell with a hidden window; output is not redirected, and
        /// callers here only wait for exit without reading the exit code.
        /// </summary>
        private static ProcessStartInfo CreateStartInfo(string fileName, string arguments) =>
            new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

        private static LoggingConfiguration ConfigureLogging()
        {
            // Global context values are set before any configuration is loaded, so layouts that
            // reference logDir, assemblyVersion or os can resolve them.
            GlobalDiagnosticsContext.Set("logDir", $"{DorlaTorProcess.GetLogsDirectory()}");
            GlobalDiagnosticsContext.Set("assemblyVersion", Assembly.GetEntryAssembly().GetName().Version);
            GlobalDiagnosticsContext.Set("os", Environment.OSVersion.VersionString);

            var setup = LogManager.Setup().AddTaskId();
            var loggingConfiguration = new LoggingConfiguration(setup.LogFactory);

            // A coloured console target catching every level is added only when running
            // interactively, such as from a command prompt.
            if (Environment.UserInteractive)
            {
                var consoleTarget = new ColoredConsoleTarget("console")
                {
                    Layout = Layout.FromString(
                    "${date:format=HH\\:mm\\:ss} | ${level} | ${message} ${exception:format=tostring}")
                };

                loggingConfiguration.AddTarget(consoleTarget);
                loggingConfiguration.LoggingRules.Add(new LoggingRule("*", NLog.LogLevel.Trace, consoleTarget));
            }
            setup.LoadConfiguration(loggingConfiguration);

            // Loaded settings and the effective startup level are applied on top of the
            // configuration just loaded, under the 'service' name. ReconfigExistingLoggers makes
            // loggers already obtained pick up the change, and the resulting current configuration
            // is what Service passes to AddNLog.
            var loaded = new LogSettingsLoader().Load();
            var startupLevel = LogLevelResolver.GetEffectiveStartupLevel(new DorlaTor.Core.Logging.LogLevelStore());
            NLogSettingsApplier.Apply(LogManager.Configuration, loaded, "service", startupLevel);
            LogManager.ReconfigExistingLoggers();

            return LogManager.Configuration;
        }
    }
}
