/*
 * Entry point of a console updater. It applies DLL search order hardening and configures NLog,
 * then turns the first command-line switch into an UpdaterParams describing the requested
 * operation. An UpdaterFlow built around a shared console UI and controller runs that operation,
 * and its return code becomes the process exit code. Logging is configured before any logger is
 * used, and ShutdownLogger is called before Main returns so buffered entries reach their targets.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;
using NLog;
using NLog.Config;
using NLog.Targets;
using NLog.Targets.Wrappers;
using ReturnCodes;
using DorlaTor.Core;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Security;
using DorlaTor.Core.Updater;
using ExtractionProgress;
using DownloadProgress;
using Workflow;
using MessageUI;
using Control;

namespace UpdaterHost
{
    internal class Program
    {
        private static async Task Main(string[] args)
        {
            // Runs before logging exists, so a nonzero result is kept and only logged once a
            // logger is available.
            var hardeningResult = DllSearchOrderHardening.Apply();

            // Only the first argument chooses the log location: /uninstall and /beforeuninstall
            // send logs to the Windows Temp folder instead of the product logs directory.
            ConfigureLogging(args.FirstOrDefault() == "/uninstall" || args.FirstOrDefault() == "/beforeuninstall");
            // Goes through the logger named header and is flushed at once, so its entry is written
            // before the rest of the run's output.
            LogManager.GetLogger("header").Info(@"This will write a nice header into the log file - the actual layout is in NLog.config");
            LogManager.Flush();

            var logger = LogManager.GetCurrentClassLogger();
            if (hardeningResult != 0)
            {
                logger.Warn($"DllSearchOrderHardening: failed with error code {hardeningResult}");
            }

            try
            {
                logger.Info($"Assembly.Version is {typeof(Program).Assembly.GetName().Version}");
                logger.Info($"Assembly.FullName is " + typeof(Program).Assembly.FullName);

                logger.Debug($"Product name = {DorlaTorProcess.ProductName}");
                logger.Debug($"Exe name = {DorlaTorProcess.ExeName}");
                logger.Debug($"Exe path = {DorlaTorProcess.ExePath}");
                logger.Debug($"Exe dir  = {DorlaTorProcess.ExeDir}");

                // With no switch to dispatch on, the command line is logged and Main returns
                // without setting the exit code, which stays at its default of 0.
                if (args.Length < 1)
                {
                    logger.Error("Invalid args count. Command line: " + Environment.CommandLine);
                    ShutdownLogger();
                    return;
                }

                UpdaterParams updaterParams;

                // The uninstall switches must match exactly; the others match by prefix and take
                // everything after the first colon, e.g. /unzip:C:\pkg.zip yields C:\pkg.zip
                // because IndexOf finds the colon at index 6.
                var firstArg = args[0];
                if (firstArg == "/beforeuninstall")
                {
                    // Both uninstall modes act on the running executable's own product name and
                    // directory and carry no zip file.
                    updaterParams = new UpdaterParams
                    {
                        CallType = UpdaterCallType.BeforeUninstall,
                        ZipFile = null,
                        ProductName = DorlaTorProcess.ProductName,
                        InstallationDirectory = DorlaTorProcess.ExeDir
                    };
                }
                else if (firstArg == "/uninstall")
                {
                    updaterParams = new UpdaterParams
                    {
                        CallType = UpdaterCallType.Uninstall,
                        ZipFile = null,
                        ProductName = DorlaTorProcess.ProductName,
                        InstallationDirectory = DorlaTorProcess.ExeDir
                    };
                }
                else if (firstArg.StartsWith("/unzip:"))
                {
                    var zip = firstArg.Substring(firstArg.IndexOf(":") + 1);
                    // Unpack and Install leave ProductName null and set no installation directory.
                    updaterParams = new UpdaterParams
                    {
                        CallType = UpdaterCallType.Unpack,
                        ZipFile = zip,
                        ProductName = null
                    };
                }
                else if (firstArg.StartsWith("/update:"))
                {
                    var configFile = firstArg.Substring(firstArg.IndexOf(":") + 1);
                    // The config is read, deserialized with verification, then deleted. If reading
                    // or deserializing throws, the file is not deleted and the catch sets exit
                    // code 3.
                    updaterParams = JsonHelper.DeserializeAndVerify<UpdaterParams>(File.ReadAllText(configFile));
                    File.Delete(configFile);

                    // A missing or empty product name in the config falls back to the running
                    // product's name.
                    if (string.IsNullOrEmpty(updaterParams.ProductName))
                    {
                        updaterParams.ProductName = DorlaTorProcess.ProductName;
                    }
                }
                else if (firstArg.StartsWith("/install:"))
                {
                    // The landing page text is stored in ZipFile.
                    var landingPage = firstArg.Substring(firstArg.IndexOf(":") + 1);
                    updaterParams = new UpdaterParams
                    {
                        CallType = UpdaterCallType.Install,
                        ZipFile = landingPage,
                        ProductName = null
                    };
                }
                else
                {
                    logger.Error("Invalid command line: " + Environment.CommandLine);
                    ShutdownLogger();
                    return;
                }

                // Remaining arguments are joined with single spaces, so /update:c.json a b gives
                // CallTypeSettings "a b"; the original quoting and spacing are not kept.
                if (args.Length > 1)
                {
                    updaterParams.CallTypeSettings = String.Join(" ", args.Skip(1));
                    logger.Info($"CallTypeSettings: {updaterParams.CallTypeSettings}");
                }

                // The same UI instance is passed to the controller, both progress forwarders and
                // the flow. The download forwarder also receives the controller.
                var ui = new ConsoleMessageUI(updaterParams);
                var controller = new UpdaterController(ui);
                var flow = new UpdaterFlow(new DownloadProgressForwarder(ui, controller), new ExtractionProgressForwarder(ui), controller, ui);

                UpdaterReturnCode result = await flow.RunAsync();
                logger.Info($"Updater command execution finished with result {result}");

                // The numeric value of the flow's result becomes the process exit code.
                Environment.ExitCode = (int)result;
            }
            catch (Exception ex)
            {
                // Any exception from argument handling or the flow ends with exit code 3.
                Environment.ExitCode = 3;
                logger.Error(ex, "Unknown update error");
            }

            ShutdownLogger();
        }

        private static void ShutdownLogger()
        {
            LogManager.Flush();
            LogManager.Shutdown(); // Ensure everything logged is flushed before the app exits
        }

        /// <summary>
        /// Prefers Updater.NLog.config beside the executable. Otherwise it uses the one embedded
        /// resource whose name ends in NLog.config; Single throws if there are none or several.
        /// </summary>
        private static LoggingConfiguration ConfigureLogging(bool excludeConsoleLogging = false)
        {
            // Load NLog config from exe dir if exists, otherwise load embedded file
            var customConfigFilename = Path.Combine(DorlaTorProcess.ExeDir, "Updater.NLog.config");

            var logDir = excludeConsoleLogging
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp")
                : DorlaTorProcess.GetLogsDirectory();
            // These global context values are set before the config is parsed, so layouts that
            // reference logDir, assemblyVersion or os can resolve them.
            GlobalDiagnosticsContext.Set("logDir", logDir);
            GlobalDiagnosticsContext.Set("assemblyVersion", Assembly.GetEntryAssembly().GetName().Version);
            GlobalDiagnosticsContext.Set("os", Environment.OSVersion.VersionString);

            using (var nlogConfigStream = File.Exists(customConfigFilename)
                       ? File.OpenRead(customConfigFilename)
                       : Assembly.GetExecutingAssembly()
                           .GetManifestResourceStream(Assembly.GetExecutingAssembly()
                               .GetManifestResourceNames().Single(n => n.EndsWith("NLog.config")))
               )
            {
                using (var reader = XmlReader.Create(nlogConfigStream))
                {
                    var config = new XmlLoggingConfiguration(reader, null);

                    // When not running interactively, remove rules that write to a console target
                    if (!Environment.UserInteractive)
                    {
                        // The ToList snapshot is needed because removing rules while enumerating
                        // LoggingRules directly would throw.
                        foreach (var lr in config.LoggingRules.Where(lr => lr.Targets?.Any(IsConsoleTarget) ?? false).ToList())
                        {
                            config.LoggingRules.Remove(lr);
                        }
                    }

                    // Assigning the configuration is what activates the loaded targets and rules.
                    LogManager.Configuration = config;
                }
            }

            return LogManager.Configuration;
        }

        /// <summary>
        /// Detects console targets even when they are wrapped, for example in an async wrapper, by
        /// walking down to the innermost target.
        /// </summary>
        private static bool IsConsoleTarget(Target target)
        {
            if (target == null)
            {
                return false;
            }

            var originalTarget = target;

            // The loop stops at the first target that is not a wrapper. A wrapper whose
            // WrappedTarget is null leaves null, which fails both type checks and returns false.
            for (var wrapper = originalTarget as WrapperTargetBase; wrapper != null; wrapper = originalTarget as WrapperTargetBase)
            {
                originalTarget = wrapper.WrappedTarget;
            }

            return (originalTarget is ConsoleTarget) || (originalTarget is ColoredConsoleTarget);
        }
    }
}
