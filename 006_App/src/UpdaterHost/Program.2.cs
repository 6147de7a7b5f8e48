using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;
using NLog;
using NLog.Config;
using NLog.Targets;
using NLog.Targets.Wrappers;
using OGCMqoBXEVF9mldcJUF;
using DorlaTor.Core;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Updater;

namespace UpdaterHost
{
    internal class UpdaterBootstrap
    {
        /// <summary>
        /// ConfigLogger is called outside the try, so a logging setup failure reaches Main instead
        /// of the catch below.
        /// </summary>
        async static Task Run(string[] args)
        {
            ConfigLogger();
            LogManager.GetLogger("header").Info("This will write a nice header into the log file - the actual layout is in NLog.config");
            // Flushing here writes the header entry before the class logger writes anything.
            LogManager.Flush();

            var logger = LogManager.GetCurrentClassLogger();
            try
            {
                logger.Info($"Assembly.Version is {typeof(UpdaterBootstrap).Assembly.GetName().Version}");
                logger.Info("Assembly.FullName is " + typeof(UpdaterBootstrap).Assembly.FullName);
                logger.Debug("Product name = " + DorlaTorProcess.ProductName);
                logger.Debug("Exe name = " + DorlaTorProcess.ExeName);
                logger.Debug("Exe path = " + DorlaTorProcess.ExePath);
                logger.Debug("Exe dir  = " + DorlaTorProcess.ExeDir);

                // Zero or several arguments log the whole command line and stop, and no params are
                // built.
                if (args.Length != 1)
                {
                    logger.Error("Invalid args count. Command line: " + Environment.CommandLine);
                    FinishLogger();
                    return;
                }

                UpdaterParams updaterParams;
                // The match is exact and case-sensitive, so "/Cleanup" falls to the default branch
                // and is rejected.
                switch (args[0])
                {
                    case "/cleanup":
                        updaterParams = new UpdaterParams
                                        {
                                            CallType = UpdaterCallType.Cleanup,
                                            ZipFile = null,
                                            ProductName = null
                                        };
                        break;

                    default:
                        if (args[0].StartsWith("/update:"))
                        {
                            // The path is everything after the first colon, so "/update:C:\p.json"
                            // has its first colon at index 7 and yields "C:\p.json".
                            var paramsFile = args[0].Substring(args[0].IndexOf(":") + 1);
                            updaterParams =
                                JsonHelper.DeserializeAndVerify<UpdaterParams>(File.ReadAllText(paramsFile));
                            // The file is consumed by one run, and if reading or deserializing
                            // throws, this delete is not reached.
                            File.Delete(paramsFile);
                            // A null or empty product name falls back to the running process's
                            // product name.
                            if (String.IsNullOrEmpty(updaterParams.ProductName))
                                updaterParams.ProductName = DorlaTorProcess.ProductName;
                        }
                        else
                        {
                            logger.Error("Invalid command line: " + Environment.CommandLine);
                            FinishLogger();
                            return;
                        }

                        break;
                }

                // One UpdateOperation goes to the executor, checker, cleanup step and workflow,
                // and one executor goes to both the checker and the workflow.
                var updateOperation = new UpdateOperation(updaterParams);
                var updateExecutor = new UpdateExecutor(updateOperation);
                var updateWorkflow = new UpdateWorkflow(new UpdateChecker(updateOperation, updateExecutor), new CleanupStep(updateOperation), updateExecutor, updateOperation);
                // Awaiting keeps the "finished" entry after the workflow completes and sends its
                // exceptions to the catch.
                await updateWorkflow.p1pTke3toO();
                logger.Info("Updater command execution finished");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Unknown update error");
            }

            // Reached after success or after a caught exception.
            FinishLogger();
        }

        static void Main(string[] args)
        {
            // GetResult blocks until Run completes and rethrows its exception directly, not
            // wrapped in an AggregateException.
            Run(args).GetAwaiter().GetResult();
        }

        static void FinishLogger()
        {
            // Pending entries are flushed before Shutdown closes the targets.
            LogManager.Flush();
            LogManager.Shutdown();
        }

        static LoggingConfiguration ConfigLogger()
        {
            // These values are set before the configuration is loaded, so its layouts can refer to
            // them.
            GlobalDiagnosticsContext.Set("logDir", DorlaTorProcess.GetLogsDirectory());
            GlobalDiagnosticsContext.Set("assemblyVersion", Assembly.GetEntryAssembly().GetName().Version);
            GlobalDiagnosticsContext.Set("os", Environment.OSVersion.VersionString);

            var configPath = Path.Combine(DorlaTorProcess.ExeDir, "Updater.NLog.config");

            // Try to load .config from the exe directory
            Stream stream;
            // A config file beside the executable takes precedence over the embedded one.
            if (File.Exists(configPath))
            {
                stream = File.OpenRead(configPath);
            }
            else
            {
                // Load .config from the embedded resource
                var resourceName = Assembly.GetExecutingAssembly().GetManifestResourceNames().Single(n => n.EndsWith("NLog.config"));
                stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            }

            // Disposing the stream here is done only after the reader has finished with it.
            using (stream)
            using (var reader = XmlReader.Create(stream))
            {
                var config = new XmlLoggingConfiguration(reader, null);

                // When not user-interactive, rules that write to a console are removed, and ToList
                // lets the rules collection be changed while looping.
                if (!Environment.UserInteractive)
                {
                    // Console logging rules in this file
                    foreach (var lr in config.LoggingRules.Where(lr => lr.Targets != null
                                                                        && lr.Targets.Any(IsConsoleTarget))
                                                          .ToList())
                        config.LoggingRules.Remove(lr);
                }

                LogManager.Configuration = config;
            }

            // Run ignores this return value.
            return LogManager.Configuration;
        }

        /// <summary>
        /// Unwraps nested wrappers, so an async wrapper around a ColoredConsoleTarget counts as
        /// console, and a null wrapped target ends as false.
        /// </summary>
        private static bool IsConsoleTarget(Target target)
        {
            if (target == null)
                return false;

            var baseTarget = target;

            var wrapperTarget = target as WrapperTargetBase;
            while (true)
            {
                if (wrapperTarget == null)
                    break;

                baseTarget = wrapperTarget.WrappedTarget;

                wrapperTarget = baseTarget as WrapperTargetBase;
            }

            return baseTarget is ConsoleTarget || baseTarget is ColoredConsoleTarget;
        }
    }
}
