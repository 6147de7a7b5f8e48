/*
 * Runs an updater process that either forwards its command line to another updater executable or
 * carries the command out itself. Main applies DLL search-order hardening and sets up NLog first.
 * It then calls PlanRedirect, which passes the running image path, the entry assembly's product
 * name and service registration data to UpdaterLaunchResolver. An error code from the resolver
 * ends the process, and a kind other than None sends the raw arguments through
 * DelegateToCanonicalUpdater. Otherwise args[0] is parsed into UpdaterParams and an UpdateRunner,
 * built over one shared file provider, performs the call and supplies the exit code.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using NLog;
using NLog.Config;
using NLog.Targets;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Security;
using DorlaTor.Core.Updater;
using UpdaterCommands;
using UpdaterFiles;
using UpdaterLaunch;
using VpnSetup;
using RedirectCaseKind = UpdaterCommands;

namespace Updater
{
    /// <summary>
    /// Entry point of the auto-updater process.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Read from the entry assembly's AssemblyProduct attribute. It is null when there is no
        /// entry assembly or no such attribute. Only PlanRedirect uses it, and it is separate from
        /// DorlaTorProcess.ProductName, which the rest of Main uses.
        /// </summary>
        private static string EntryProductName
        {
            get
            {
                Assembly entryAssembly = Assembly.GetEntryAssembly();
                if (entryAssembly == null)
                {
                    return null;
                }

                return entryAssembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
            }
        }

        private static async Task Main(string[] args)
        {
            // Applied before logging exists, so its result is held and reported only after the
            // logger is built.
            int hardeningResult = DllSearchOrderHardening.Apply();

            // Console log mode switches the log directory from the product logs folder to the
            // Windows temp folder; IsConsoleLogMode decides which verbs qualify.
            SetupLogger(IsConsoleLogMode(args));

            // Writes an empty entry through the dedicated header logger and flushes at once, so
            // whatever that logger's layout produces lands before the rest of this run's output.
            LogManager.GetLogger("starts.header").Info(string.Empty);
            LogManager.Flush();

            Logger logger = LogManager.GetCurrentClassLogger();

            // A nonzero result is logged as a warning only, and the update still proceeds.
            if (hardeningResult != 0)
            {
                logger.Warn($"DllSearchOrderHardening: failed with error code {hardeningResult}");
            }

            try
            {
                logger.Info($"Assembly.Version is {typeof(Program).Assembly.GetName().Version}");
                logger.Info("Assembly.FullName is " + typeof(Program).Assembly.FullName);
                logger.Trace("Product name = " + DorlaTorProcess.ProductName);
                logger.Trace("Exe name = " + DorlaTorProcess.ExeName);
                logger.Trace("Exe path = " + DorlaTorProcess.ExePath);
                logger.Trace("Exe dir  = " + DorlaTorProcess.ExeDir);

                if (args.Length < 1)
                {
                    logger.Error("Invalid args count. Command line: " + Environment.CommandLine);
                    FlushAndShutdown();
                    return;
                }

                // The redirect is planned before the verb is parsed, so a forwarded command keeps
                // its original, untouched argument array.
                UpdaterCommand redirect = PlanRedirect(args, logger);

                // Any error code, Success included, means the resolver chose to stop here; that
                // code becomes the process exit code.
                if (redirect.GetErrorCode().HasValue)
                {
                    Environment.ExitCode = (int)redirect.GetErrorCode().Value;
                    FlushAndShutdown();
                    return;
                }

                // A kind other than None means another updater executable must run the command,
                // and its mapped result becomes this process's exit code.
                if (redirect.GetKind() != RedirectCaseKind.UpdaterCommandKind.None)
                {
                    Environment.ExitCode = (int)DelegateToCanonicalUpdater(redirect, logger);
                    FlushAndShutdown();
                    return;
                }

                // Only the first argument selects the call type. Verbs with a colon carry a value
                // after the first colon, e.g. "/unzip:pkg\a.zip" yields "pkg\a.zip".
                string subcommand = args[0];
                UpdaterParams updaterParams;

                if (subcommand == "/beforeuninstall")
                {
                    updaterParams = new UpdaterParams
                    {
                        CallType = UpdaterCallType.UpdaterCallTypeBeforeUninstall,
                        ZipFile = null,
                        ProductName = DorlaTorProcess.ProductName,
                        InstallationDirectory = DorlaTorProcess.ExeDir
                    };
                }
                else if (subcommand == "/uninstall")
                {
                    updaterParams = new UpdaterParams
                    {
                        CallType = UpdaterCallType.UpdaterCallTypeUninstall,
                        ZipFile = null,
                        ProductName = DorlaTorProcess.ProductName,
                        InstallationDirectory = DorlaTorProcess.ExeDir
                    };
                }
                else if (subcommand.StartsWith("/unzip:"))
                {
                    // IndexOf finds the first colon, so a rooted value such as "/unzip:C:\x.zip"
                    // keeps "C:\x.zip" whole.
                    var zip = subcommand.Substring(subcommand.IndexOf(":") + 1);

                    // Unzip and install set only the call type and the resolved zip path;
                    // ProductName stays null and InstallationDirectory is not set.
                    updaterParams = new UpdaterParams
                    {
                        CallType = UpdaterCallType.UpdaterCallTypeUnzip,
                        ZipFile = ResolveToExeDirectory(zip),
                        ProductName = null
                    };
                }
                else if (subcommand.StartsWith("/update:"))
                {
                    var updaterParametersPath = subcommand.Substring(subcommand.IndexOf(":") + 1);

                    // If reading or deserializing throws, the parameters file is not deleted, and
                    // the outer catch sets ErrorCode.Error.
                    updaterParams = JsonHelper.DeserializeAndVerify<UpdaterParams>(File.ReadAllText(updaterParametersPath));
                    
                    // The file is removed right after a successful read, so it can be consumed
                    // only once.
                    File.Delete(updaterParametersPath);

                    // An empty product name in the file falls back to the running process's
                    // product name.
                    if (string.IsNullOrEmpty(updaterParams.ProductName))
                    {
                        updaterParams.ProductName = DorlaTorProcess.ProductName;
                    }
                }
                else if (subcommand.StartsWith("/install:"))
                {
                    var zip = subcommand.Substring(subcommand.IndexOf(":") + 1);

                    updaterParams = new UpdaterParams
                    {
                        CallType = UpdaterCallType.UpdaterCallTypeInstall,
                        ZipFile = ResolveToExeDirectory(zip),
                        ProductName = null
                    };
                }
                else if (subcommand.StartsWith("/backupconfig:"))
                {
                    // Backup and restore pass the text after the colon as ExportPath unchanged,
                    // without resolving it against the executable directory.
                    var exportPath = subcommand.Substring(subcommand.IndexOf(":") + 1);
                    updaterParams = new UpdaterParams
                    {
                        CallType = UpdaterCallType.UpdaterCallTypeBackupConfig,
                        ZipFile = null,
                        ProductName = DorlaTorProcess.ProductName,
                        InstallationDirectory = DorlaTorProcess.ExeDir,
                        ExportPath = exportPath
                    };
                }
                else if (subcommand.StartsWith("/restoreconfig:"))
                {
                    var exportPath = subcommand.Substring(subcommand.IndexOf(":") + 1);
                    updaterParams = new UpdaterParams
                    {
                        CallType = UpdaterCallType.UpdaterCallTypeRestoreConfig,
                        ZipFile = null,
                        ProductName = DorlaTorProcess.ProductName,
                        InstallationDirectory = DorlaTorProcess.ExeDir,
                        ExportPath = exportPath
                    };
                }
                else
                {
                    // Reached by any verb not matched above once redirect planning found nothing
                    // to do.
                    logger.Error("Invalid command line: " + Environment.CommandLine);
                    FlushAndShutdown();
                    return;
                }

                // Extra arguments are joined with single spaces, e.g.
                // ["/install:a.zip","DOWNGRADE=1","X=2"] gives "DOWNGRADE=1 X=2".
                if (args.Length > 1)
                {
                    updaterParams.CallTypeSettings = string.Join(" ", args.Skip(1));
                    logger.Info("CallTypeSettings: " + updaterParams.CallTypeSettings);
                }

                // A single file provider instance is shared by the service manager, app updater,
                // driver task and runner, so all of them read the same parameters. The runner's
                // last five constructor arguments are null.
                var fileProvider = new InstallerUpdaterFileProvider(updaterParams);
                var serviceManager = new AgentServiceManager(fileProvider);
                var updateRunner = new UpdateRunner(
                    new AppUpdater(fileProvider, serviceManager),
                    new DriverSetupTask(fileProvider),
                    serviceManager,
                    fileProvider,
                    null,
                    null,
                    null,
                    null,
                    null);

                // The runner's result becomes the exit code. Exceptions from construction or from
                // the run fall into the catch below.
                ErrorCode result = await updateRunner.GetUpdateInfoAsync();

                logger.Info($"Updater command execution finished with result {result}");

                Environment.ExitCode = (int)result;
            }
            catch (Exception e)
            {
                // Any exception maps to ErrorCode.Error and is logged with its stack trace.
                Environment.ExitCode = (int)ErrorCode.Error;
                logger.Error(e, "Unknown update error");
            }

            FlushAndShutdown();
        }

        /// <summary>
        /// Tear down the updater process: flush and shut down the logging infrastructure before exit.
        /// Called on every terminal exit path — success, error, and the per-subcommand early returns.
        /// </summary>
        private static void FlushAndShutdown()
        {
            LogManager.Flush();
            LogManager.Shutdown();
        }

        /// <summary>
        /// Collects inputs for UpdaterLaunchResolver, logs its decision and returns it. When the
        /// process path is unavailable, it returns a no-op command without consulting the resolver.
        /// </summary>
        private static UpdaterCommand PlanRedirect(string[] args, Logger logger)
        {
            string processPath = Environment.ProcessPath;
            if (string.IsNullOrEmpty(processPath))
            {
                return UpdaterCommand.CreateNoop();
            }

            string exeName = Path.GetFileName(processPath);
            string exeDirectory = Path.GetDirectoryName(processPath);
            string productName = EntryProductName;
            bool? serviceExists = null;
            string serviceBinaryPath = null;
            string canonicalServiceBinaryPath = null;

            // Service data is queried only for a known product name that differs, ignoring case,
            // from the canonical one. Otherwise serviceExists stays null (logged as "unknown") and
            // both binary paths stay null.
            if (!string.IsNullOrEmpty(productName) && !string.Equals(productName, "Zenrora", StringComparison.OrdinalIgnoreCase))
            {
                // The service name is the product name plus ".Service". The canonical service's
                // registered binary path is fetched as well, so the resolver can compare the two.
                string serviceName = productName + ".Service";
                serviceExists = ServiceHelper.QueryServiceExists(serviceName);
                serviceBinaryPath = ServiceHelper.GetRegisteredBinaryPath(serviceName);
                canonicalServiceBinaryPath = ServiceHelper.GetRegisteredBinaryPath("Zenrora.Service");
            }

            UpdaterCommand redirect = UpdaterLaunchResolver.Resolve(
                exeName, exeDirectory, productName, args, serviceExists, serviceBinaryPath, canonicalServiceBinaryPath);

            if (redirect.GetErrorCode().HasValue)
            {
                string message =
                    $"Updater redirect: {redirect.GetMessage()}, exiting with {redirect.GetErrorCode().Value} " +
                    $"(verb '{args[0]}', {productName}.Service exists: {(serviceExists?.ToString() ?? "unknown")})";
                // A Success code is an intended quiet exit and logs as info; any other code logs
                // as error.
                if (redirect.GetErrorCode().Value == ErrorCode.Success)
                {
                    logger.Info(message);
                }
                else
                {
                    logger.Error(message);
                }
            }
            else if (redirect.GetKind() != RedirectCaseKind.UpdaterCommandKind.None)
            {
                // Logs the case, target path and forwarded arguments so the handoff can be traced
                // in this updater's log.
                logger.Info(
                    $"Updater redirect: case={redirect.GetKind()}, target='{redirect.GetPath()}', " +
                    $"args='{string.Join(" ", redirect.GetArguments())}'");
            }

            return redirect;
        }

        /// <summary>
        /// Runs the planned command through the target updater and returns its exit code.
        /// </summary>
        private static ErrorCode DelegateToCanonicalUpdater(UpdaterCommand plan, Logger logger)
        {
            string targetUpdaterPath = plan.GetPath();
            // Only BootstrapCanonical may create a missing target, by copying this executable
            // there; a failed copy returns Error. Other kinds need the target to exist already.
            if (plan.GetKind() == RedirectCaseKind.UpdaterCommandKind.BootstrapCanonical && !File.Exists(targetUpdaterPath))
            {
                if (!TryCopyOwnImageTo(targetUpdaterPath, logger))
                {
                    return ErrorCode.Error;
                }
            }

            if (!File.Exists(targetUpdaterPath))
            {
                logger.Error($"Updater redirect: target updater '{targetUpdaterPath}' does not exist");
                return ErrorCode.Error;
            }

            string executablePath = targetUpdaterPath;
            ProcessExecutionDetails execution = default;
            ErrorCode exitCode;
            // Only the out parameter is inspected afterwards, and the positional flags mean
            // whatever the TryExecute extension defines. A null ExecutedCommand is treated as a
            // failed launch.
            executablePath.TryExecute(plan.GetArguments(), out execution, null, false, true, null, true, int.MaxValue, 1, false);
            if (execution.ExecutedCommand == null)
            {
                logger.Error($"Updater redirect: could not launch '{targetUpdaterPath}'");
                return ErrorCode.Error;
            }

            // Child exit codes defined in ErrorCode pass through, and any undefined value maps to
            // ErrorCode.Error.
            exitCode = Enum.IsDefined(typeof(ErrorCode), execution.ExitCode)
                ? (ErrorCode)execution.ExitCode
                : ErrorCode.Error;
            logger.Info($"Updater redirect: '{targetUpdaterPath}' exited with {execution.ExitCode}, returning {exitCode}");

            // Cleanup runs only after a successful "/uninstall" whose target is not this process's
            // own file, compared by full path ignoring case, so the running image is never
            // deleted.
            bool isUninstall = plan.GetArguments().Length > 0 && plan.GetArguments()[0] == "/uninstall";
            bool isOwnImage = Environment.ProcessPath != null
                && string.Equals(Path.GetFullPath(targetUpdaterPath), Path.GetFullPath(Environment.ProcessPath), StringComparison.OrdinalIgnoreCase);
            if (isUninstall && exitCode == ErrorCode.Success && !isOwnImage)
            {
                TryCleanupLaunchedUpdater(targetUpdaterPath, logger);
            }

            return exitCode;
        }

        /// <summary>
        /// CreateDirectory does nothing if the folder exists. Because overwrite is false, a file
        /// appearing between the caller's existence check and the copy makes the copy throw, which
        /// logs and returns false.
        /// </summary>
        private static bool TryCopyOwnImageTo(string targetPath, Logger logger)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                File.Copy(Environment.ProcessPath, targetPath, overwrite: false);
                return true;
            }
            catch (Exception e)
            {
                logger.Error(e, $"Updater redirect: could not copy the own image to '{targetPath}'");
                return false;
            }
        }

        /// <summary>
        /// Removes a launched updater copy, the ProductInstaller.exe beside it and the directory once it is empty.
        /// </summary>
        private static void TryCleanupLaunchedUpdater(string targetUpdaterPath, Logger logger)
        {
            try
            {
                // Deletes the updater, then the installer beside it, then the directory only when
                // nothing is left, so unrelated files survive. Failures are only warnings and do
                // not change the exit code.
                string anchorDirectory = Path.GetDirectoryName(targetUpdaterPath);
                File.Delete(targetUpdaterPath);
                File.Delete(Path.Combine(anchorDirectory, "ProductInstaller.exe"));
                if (Directory.Exists(anchorDirectory) && !Directory.EnumerateFileSystemEntries(anchorDirectory).Any())
                {
                    Directory.Delete(anchorDirectory);
                }
            }
            catch (Exception e)
            {
                logger.Warn(e, $"Updater redirect: could not clean up the target updater at '{targetUpdaterPath}'");
            }
        }


        /// <summary>
        /// Resolves the zip path argument against the install directory when relative.
        /// </summary>
        private static string ResolveToExeDirectory(string path)
        {
            // Empty, rooted or unresolvable cases return the input as is. Otherwise, for example,
            // "a.zip" with ExeDir "C:\App" becomes "C:\App\a.zip".
            if (string.IsNullOrEmpty(path) || Path.IsPathRooted(path) || DorlaTorProcess.ExeDir == null)
            {
                return path;
            }

            return Path.Combine(DorlaTorProcess.ExeDir, path);
        }

        /// <summary>
        /// Returns true for the uninstall, beforeuninstall, cleanup and backupconfig verbs. It is
        /// also true for an install whose later arguments include exactly "DOWNGRADE=1" (any case),
        /// and for an update when the running product name differs from the built product name.
        /// </summary>
        private static bool IsConsoleLogMode(string[] args)
        {
            // With no arguments, the empty string matches none of the checks, so the result is
            // false.
            string subcommand = args.FirstOrDefault() ?? string.Empty;

            bool silent = subcommand.StartsWith("/install:", StringComparison.Ordinal)
                && args.Skip(1).Any(a => a.Equals("DOWNGRADE=1", StringComparison.OrdinalIgnoreCase));

            bool updateFromMsi = subcommand.StartsWith("/update:", StringComparison.Ordinal)
                && !string.Equals(DorlaTorProcess.ProductName, DorlaTorProcess.BuiltProductName, StringComparison.OrdinalIgnoreCase);

            return subcommand == "/uninstall" || subcommand == "/beforeuninstall" || subcommand == "/cleanup"
                || subcommand.StartsWith("/backupconfig:", StringComparison.Ordinal)
                || silent
                || updateFromMsi;
        }

        private static LoggingConfiguration SetupLogger(bool isConsoleLogMode = false)
        {
            // Console mode logs to the Windows temp folder; otherwise logs go to the product logs
            // directory.
            string logDirectory = isConsoleLogMode
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp")
                : DorlaTorProcess.GetLogsDirectory();

            // These global diagnostics values are available to layouts, including the log
            // directory chosen above.
            GlobalDiagnosticsContext.Set("logDir", logDirectory);
            GlobalDiagnosticsContext.Set("assemblyVersion", Assembly.GetEntryAssembly().GetName().Version);
            GlobalDiagnosticsContext.Set("os", Environment.OSVersion.VersionString);

            var builder = LogManager.Setup().AddTaskId();
            var config = new LoggingConfiguration(builder.LogFactory);

            // The colored console target is added only for interactive sessions and receives every
            // level from Trace up.
            if (Environment.UserInteractive)
            {
                ColoredConsoleTarget consoleTarget = new ColoredConsoleTarget("console");
                consoleTarget.Layout = "${date:format=HH\\:mm\\:ss} | ${level} | ${message} ${exception:format=tostring}";
                config.AddTarget(consoleTarget);
                config.LoggingRules.Add(new LoggingRule("*", LogLevel.Trace, consoleTarget));
            }

            // The configuration is loaded before shared settings are applied, so the applier edits
            // LogManager.Configuration with the console target already in place.
            builder.LoadConfiguration(config);

            var loader = new Zenrora.CrossSolution.Logging.LogSettingsLoader();
            var logSettings = loader.Load();
            var assemblyLogLevel = "TRACE";
            // Applies the loaded settings under the "updater" name with TRACE as the assembly log
            // level.
            Zenrora.CrossSolution.Logging.NLogSettingsApplier.Apply(
                LogManager.Configuration, logSettings, "updater", assemblyLogLevel);

            // Makes any loggers already created pick up the rules changed by the applier.
            LogManager.ReconfigExistingLoggers();
            return LogManager.Configuration;
        }
    }
}
