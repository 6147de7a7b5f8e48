/*
 * Entry point of a Windows service executable. Main applies DLL search-order hardening and
 * configures NLog first. If the first argument is one of the maintenance verbs installAndStart,
 * stopAndUninstall, removeData or stop, it handles that verb and returns; otherwise it hands
 * control to Topshelf, which hosts WindowsService. The install and uninstall verbs work by
 * launching this same executable again with Topshelf verbs (install, start, stop, uninstall) and
 * waiting on those child processes, and they also install or remove a helper service through its
 * own executable. IsServiceInstalled probes the service controller before and after these steps to
 * decide whether to continue.
 */
using NLog;
using NLog.Config;
using NLog.Targets;
using Zenrora.CrossSolution.Logging;
using DorlaTor.Core;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Security;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading.Tasks;
using Topshelf;

namespace ServiceLauncher
{
    static class ServiceProgram
    {
        /// <summary>
        /// Searches the local machine, then the domain, then the application directory, in that
        /// order, and returns the first match. Any lookup that throws is swallowed so the next
        /// store is still tried; null means no store found the identity.
        /// </summary>
        static UserPrincipal FindUserPrincipal(string upn)
        {
            foreach (var ctxType in new[] { ContextType.Machine, ContextType.Domain, ContextType.ApplicationDirectory })
            {
                try
                {
                    var user = UserPrincipal.FindByIdentity(new PrincipalContext(ctxType), upn);
                    if (null != user)
                    {
                        return user;
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        static void Main(string[] args)
        {
            // Hardening runs first. Its result code is kept and logged further down, once a logger
            // exists, with 0 treated as success.
            int dllSearchOrderHardeningResult = DllSearchOrderHardening.Apply();

            NLog.Config.LoggingConfiguration logConfig = ConfigureLogger();

            // Log starting message
            NLog.LogManager.GetLogger("starts.header").Info("");
            StartupTasks.StartupRunner.fwqqlmq2Ik();

            Logger logger = LogManager.GetCurrentClassLogger();

            if (dllSearchOrderHardeningResult != 0)
                logger.Error($"DllSearchOrderHardening: failed with error code {dllSearchOrderHardeningResult}");

            // Only the first argument selects a verb, and it is matched ignoring case. Any other
            // value, or no arguments at all, falls through to the Topshelf hosting path below.
            if (args.Length > 0)
            {
                if ("installAndStart".Equals(args[0], StringComparison.OrdinalIgnoreCase))
                {
                    logger.Debug("Calling InstallAndStart with args : " + args[0]);
                    InstallAndStart(args);
                    logger.Debug("Return form InstallAndStart");
                    return;
                }

                if ("stopAndUninstall".Equals(args[0], StringComparison.OrdinalIgnoreCase))
                {
                    logger.Debug("Calling StopAndUninstall with args : " + args[0]);
                    StopAndUninstall(args);
                    // These two steps only run if StopAndUninstall returns normally, because some
                    // of its branches end the process with Environment.Exit.
                    ForceStopOpenVpnIfNeeded();
                    HelperServiceClient.HelperServiceController.GmG77QUFXa();
                    logger.Debug("Return from StopAndUninstall");
                    return;
                }

                if ("removeData".Equals(args[0], StringComparison.OrdinalIgnoreCase))
                {
                    logger.Debug("Calling removeData with args : " + args[0]);
                    RemoveData(args);
                    logger.Debug("Return from RemoveData");
                    return;
                }

                if ("stop".Equals(args[0], StringComparison.OrdinalIgnoreCase))
                {
                    logger.Debug("Calling ServiceStopHandler.SignalStopService with args : " + args[0]);
                    // The -clearProfile switch counts if it appears anywhere in args, not just in
                    // second place.
                    ProfileServices.ServiceProfileManager.YlcHJjmFiR(args.Contains("-clearProfile"));
                    logger.Debug("Return from ServiceStopHandler.SignalStopService");
                    return;
                }
            }

            logger.Debug("Main was start with no args");

            // The resolver is registered only on the hosting path. It is added before Topshelf
            // constructs the service, so assemblies embedded as resources can be resolved when the
            // service types load.
            AddAssemblyResolver();

            var serviceName = Utils.GetDefaultServiceName();
            HostFactory.Run(x =>
            {
                // Defines an "l" switch with an empty handler, so Topshelf accepts that switch
                // without doing anything with it.
                x.AddCommandLineDefinition("l", _ => { });

                x.UseNLog(new LogFactory(logConfig));

                // The same version, path and CPU details go to both the class logger and the
                // "starts" logger.
                foreach (var command in new[] { LogManager.GetCurrentClassLogger(), LogManager.GetLogger("starts") })
                {
                    command.Info($"Assembly.Version is {Assembly.GetExecutingAssembly().GetName().Version}");
                    command.Info("Assembly.FullName is " + Assembly.GetExecutingAssembly().FullName);

                    command.Debug("Product name = " + DorlaTorProcess.ProductName);
                    command.Debug("Exe name = " + DorlaTorProcess.ExeName);
                    command.Debug("Exe path = " + DorlaTorProcess.ExePath);
                    command.Debug("Exe dir  = " + DorlaTorProcess.ExeDir);
                    command.Debug(CpuInfo.GetInfoDescription());
                }

                // Forwards Topshelf lifecycle callbacks to the WindowsService instance. The power,
                // session and shutdown callbacks only fire because EnablePowerEventsHandling,
                // EnableSessionChanged and EnableShutdown are switched on below.
                x.Service<ServiceModule.WindowsService>(s =>
                {
                    s.ConstructUsing(name => new ServiceModule.WindowsService());
                    s.WhenStarted((svc, hostControl) => svc.tdOQNrW9Xn(hostControl));
                    s.WhenStopped(svc => svc.i1TQSBIxMp());
                    s.WhenPowerEvent((svc, control, arg3) => svc.HkSQP1eUHM(control, arg3));
                    s.WhenSessionChanged((svc, arg4) => svc.pxSQYlvUDw(arg4));
                    s.WhenShutdown((svc, hostControl) => svc.REkQa9TxoG(hostControl));
                });

                x.StartAutomatically();

                x.RunAsLocalSystem();

                x.SetDescription(serviceName);
                x.SetDisplayName(serviceName);
                x.SetServiceName(serviceName);
                // Whether the service accepts stop requests is fixed by a build-time flag.
                x.SetCanStop(BuildTimeFlags.AllowToStopService);

                x.EnablePowerEventsHandling();
                // Three recovery actions, each restarting the service with a zero delay, cover the
                // first failure, the second failure and every later one.
                x.EnableServiceRecovery(r =>
                {
                    r.RestartService(0);
                    r.RestartService(0);
                    r.RestartService(0);
                });

                x.EnableSessionChanged();
                x.EnableShutdown();
            });
        }

        static void AddAssemblyResolver()
        {
            var assemblies = new Dictionary<string, Assembly>();
            var executingAssembly = Assembly.GetExecutingAssembly();

            foreach (var resourceName in executingAssembly.GetManifestResourceNames().Where(n => n.EndsWith(".dll")))
            {
                using (var stream = executingAssembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                        continue;

                    var assemblyBytes = new byte[stream.Length];
                    stream.Read(assemblyBytes, 0, assemblyBytes.Length);
                    try
                    {
                        assemblies.Add(resourceName, Assembly.Load(assemblyBytes));
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                var requestedAssembly = new AssemblyName(args.Name);
                var dllName = string.Format("{0}.dll", requestedAssembly.Name);

                // Returning null lets the runtime's normal resolution failure proceed.
                return assemblies.ContainsKey(dllName) ? assemblies[dllName] : null;
            };
        }

        /// <summary>
        /// Constructing a ServiceController does not check that the service exists. Reading Status
        /// does: it throws InvalidOperationException when no service has that name, and that
        /// exception is mapped to false.
        /// </summary>
        private static bool IsServiceInstalled(string serviceName)
        {
            ServiceController sc = new ServiceController(serviceName);
            try
            {
                Console.WriteLine(sc.Status);
            }
            catch (InvalidOperationException)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reinstalls from scratch. An existing installation is stopped and removed first, and if
        /// it still exists afterwards the process exits with code 1067. After that, install and
        /// start are run as child processes, and the helper service is installed only once the main
        /// service exists.
        /// </summary>
        private static void InstallAndStart(string[] args)
        {
            var logger = LogManager.GetCurrentClassLogger();

            logger.Debug("Starting InstallAndStart.");

            var serviceName = Utils.GetDefaultServiceName();
            if (IsServiceInstalled(serviceName))
            {
                StopAndUninstall(args);

                if (IsServiceInstalled(serviceName))
                {
                    logger.Debug("Failed to stop and uninstall.");

                    Environment.Exit(1067);

                    return;
                }
            }

            // Repeats install and start until the service shows up, and stops once the install
            // process reports a failure.
            while (!IsServiceInstalled(serviceName))
            {
                // Replaces the installAndStart verb in the caller's array, so the remaining
                // arguments, such as -servicename:, are passed on unchanged to the install run.
                args[0] = "install";

                using (Process firstProcess = Process.Start(GetProcessStartInfo(DorlaTorProcess.ExePath, String.Join(" ", args))))
                {
                    // The wait is capped at 30 seconds. A child that is still running after that
                    // is not treated as failed, and the start step still runs.
                    firstProcess.WaitForExit(30000);
                    if (firstProcess.HasExited && firstProcess.ExitCode != 0)
                    {
                        logger.Warn($"Install process failed with exit code {firstProcess.ExitCode}");
                        break;
                    }
                }

                var maybeServiceNameArg = GetServiceNameArg(args);

                // For example, args {"install", "-servicename:Foo"} produce "start
                // -servicename:Foo". Without such an argument, the default service name is
                // appended after the -servicename: prefix.
                var serviceNameArg = maybeServiceNameArg ?? ("-servicename:" + serviceName);

                using (Process secondProcess = Process.Start(GetProcessStartInfo(DorlaTorProcess.ExePath, "start " + serviceNameArg)))
                {
                    if (!secondProcess.WaitForExit(5000))
                    {
                        logger.Warn("Failed waiting for the service process to exit");
                    }
                }
            }

            // This also runs after the loop stops on an install failure, but the helper is only
            // installed if the main service exists by then.
            if (IsServiceInstalled(Utils.GetDefaultServiceName()))
            {
                using (Process helpServiceInstall = Process.Start(GetProcessStartInfo(DorlaTorProcess.HelperServiceExePath, "installAndStart")))
                {
                    if (!helpServiceInstall.WaitForExit(5000))
                    {
                        logger.Warn("Failed waiting for helper service to install");
                    }
                    HelperServiceClient.HelperServiceController.SLN7otwtpB();
                }
            }
        }

        /// <summary>
        /// Each cleanup call has its own try/catch, so a failure in the first call is logged and
        /// still lets the profile clearing run.
        /// </summary>
        static void RemoveData(string[] args)
        {
            var logger = LogManager.GetCurrentClassLogger();

            logger.Debug("Starting RemoveData");
            try
            {
                try
                {
                    ServiceModule.WindowsService.uBjQvyqkIS();
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "LogoutdeviceOnUninstall failed");
                }

                try
                {
                    ProfileServices.ServiceProfileManager.LhWHidslwP();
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

        /// <summary>
        /// The existence check and the process lookup use the executable name. The stop and
        /// uninstall children instead receive the -servicename: token if one was given, or nothing
        /// extra otherwise. If the service is missing, the process exits with code 1243.
        /// </summary>
        static void StopAndUninstall(string[] args)
        {
            string serviceNameArg = GetServiceNameArg(args) ?? string.Empty;

            string serviceName = DorlaTorProcess.ExeName;

            int pid = Process.GetCurrentProcess().Id;

            if (!IsServiceInstalled(serviceName))
            {
                Environment.Exit(1243);
                return;
            }

            // The stop child is not awaited directly. The wait below covers it, because it runs
            // under the same process name.
            Process.Start(GetProcessStartInfo(DorlaTorProcess.ExePath, "stop " + serviceNameArg));

            // Waits for every other process with this executable's name, excluding the current
            // PID, for up to 10 seconds in total. If they are not all gone by then, the process
            // exits with code 1067 and skips the uninstall.
            if (!Task.WaitAll(
                    Process.GetProcessesByName(serviceName)
                        .Where(p => p.Id != pid)
                        .Select(p => p.WaitForExitAsync())
                        .ToArray(), 10000))
            {
                Environment.Exit(1067);
                return;
            }

            //uninstall service
            using (Process uninstallServiceProcess = Process.Start(GetProcessStartInfo(DorlaTorProcess.ExePath,
                       "uninstall " + serviceNameArg)))
            {
                uninstallServiceProcess.WaitForExit(5000);
            }

            //stop and uninstall helper service
            using (Process helpServiceRemove =
                   Process.Start(GetProcessStartInfo(DorlaTorProcess.HelperServiceExePath, "stopAndUninstall")))
            {
                helpServiceRemove.WaitForExit(5000);
            }
        }

        /// <summary>
        /// Kills a process only when its name is exactly "openvpn" and its main module path equals
        /// this application's configured OpenVPN path, so other OpenVPN copies are left running.
        /// Both comparisons are ordinal and case-sensitive.
        /// </summary>
        static void ForceStopOpenVpnIfNeeded()
        {
            var openVpnExePath = DorlaTorProcess.OpenVpnExePath;

            foreach (Process proc in Process.GetProcesses())
            {
                if (proc.ProcessName.Equals("openvpn") &&
                    proc.MainModule.FileName.Equals(openVpnExePath))
                {
                    proc.Kill();
                }
            }
        }

        /// <summary>
        /// Returns the whole token including its prefix, such as "-servicename:Foo", which callers
        /// forward as-is; it returns null when no such token is present.
        /// </summary>
        static string GetServiceNameArg(string[] args)
        {
            return args.FirstOrDefault(arg =>
                arg.StartsWith("-servicename:", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Child processes start through the shell with a hidden window.
        /// </summary>
        static ProcessStartInfo GetProcessStartInfo(string filename, string arguments)
        {
            return new ProcessStartInfo(filename, arguments)
            {
                UseShellExecute = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
        }

        /// <summary>
        /// Sets global diagnostics values for layouts to use (log directory, entry assembly
        /// version, OS version). It then builds a base configuration with a console target only in
        /// interactive sessions, overlays the settings loaded under the "service" key, and returns
        /// the active configuration, which Main passes to Topshelf.
        /// </summary>
        static LoggingConfiguration ConfigureLogger()
        {
            GlobalDiagnosticsContext.Set("logDir", DorlaTorProcess.GetLogsDirectory());
            GlobalDiagnosticsContext.Set("assemblyVersion", Assembly.GetEntryAssembly()!.GetName().Version);
            GlobalDiagnosticsContext.Set("os", Environment.OSVersion.VersionString);

            var logManagerSetup = LogManager.Setup().AddTaskId();
            var logConfig = new LoggingConfiguration(logManagerSetup.LogFactory);

            if (Environment.UserInteractive)
            {
                var consoleTarget = new ColoredConsoleTarget("console")
                {
                    Layout = @"${date:format=HH\:mm\:ss} | ${level} | ${message} ${exception:format=tostring}"
                };
                logConfig.AddTarget(consoleTarget);
                // Every logger, at Trace level and above, writes to the console.
                logConfig.LoggingRules.Add(new LoggingRule("*", LogLevel.Trace, consoleTarget));
            }

            logManagerSetup.LoadConfiguration(logConfig);

            const string serviceNLogKey = "service";
            var logSettingsLoader = new LogSettingsLoader();
            var nLogSettings = logSettingsLoader.Load();
            NLogSettingsApplier.Apply(LogManager.Configuration, nLogSettings, serviceNLogKey);

            // Loggers created before this point pick up the rules that were just applied.
            LogManager.ReconfigExistingLoggers();

            return LogManager.Configuration;
        }
    }
}
