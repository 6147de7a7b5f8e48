/*
 * Parses the updater's command line into UpdaterParams, runs an UpdateWorkflow built from them and
 * turns its result into the process exit code. DLL search order hardening is applied first.
 * Logging is set up next, and it goes to the Windows Temp folder for the uninstall modes. The
 * first argument picks the call type, and any further arguments are joined into CallTypeSettings.
 * One UpdateCommand and one CommandHandler are shared by the workflow and its install and rollback
 * steps. Every path ends in Exit, which flushes and shuts down NLog.
 */
using System;
using System.Linq;
using System.Reflection;
using NLog;
using NLog.Config;
using NLog.Targets;
using DorlaTor.Core;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Updater;
using Zenrora.CrossSolution.Logging;
using System.Threading.Tasks;
using System.IO;
using System.Security;
using DorlaTor.Core.Security;
using static System.Environment;

namespace Updater
{
    class Program
    {
        static async Task Main(string[] args)
        {
            // The result code is kept and only reported once a logger exists after NLog is
            // configured.
            var dllSearchOrderHardeningCode = DllSearchOrderHardening.Apply();

            // Interpolation turns the null that FirstOrDefault gives for an empty args array into
            // an empty string. This keeps the comparisons from failing when there are no
            // arguments.
            InitNLog($@"{args.FirstOrDefault()}" == "/uninstall" || $@"{args.FirstOrDefault()}" == "/beforeuninstall");

            LogManager.GetLogger("starts.header").Info("");
            LogManager.Flush();

            var logger = LogManager.GetCurrentClassLogger();

            // A nonzero code is only logged, and the updater still continues.
            if (dllSearchOrderHardeningCode != 0)
            {
                logger.Warn($"DllSearchOrderHardening: failed with error code {dllSearchOrderHardeningCode}");
            }

            try
            {
                logger.Info($"Assembly.Version is {typeof(Program).Assembly.GetName().Version}");
                logger.Info($"Assembly.FullName is {typeof(Program).Assembly.FullName}");
                logger.Trace($"Product name = {DorlaTorProcess.ProductName}");
                logger.Trace($"Exe name = {DorlaTorProcess.ExeName}");
                logger.Trace($"Exe path = {DorlaTorProcess.ExePath}");
                logger.Trace($"Exe dir  = {DorlaTorProcess.ExeDir}");

                // This returns with ExitCode left at its default of 0.
                if (args.Length < 1)
                {
                    logger.Error($"Invalid args count. Command line: {CommandLine}");
                    Exit();
                    return;
                }

                // Only args[0] selects the mode. The two uninstall switches must match exactly,
                // while the others are matched by prefix.
                var updaterType = args[0];
                UpdaterParams updaterParams;
                if (updaterType == "/beforeuninstall")
                {
                    updaterParams = new UpdaterParams
                    {
                        CallType = UpdaterCallType.BeforeUninstall,
                        ZipFile = null,
                        ProductName = DorlaTorProcess.ProductName,
                        InstallationDirectory = DorlaTorProcess.ExeDir,
                    };
                }
                else if (updaterType == "/uninstall")
                {
                    updaterParams = new UpdaterParams
                    {
                        CallType = UpdaterCallType.Uninstall,
                        ZipFile = null,
                        ProductName = DorlaTorProcess.ProductName,
                        InstallationDirectory = DorlaTorProcess.ExeDir,
                    };
                }
                else if (updaterType.StartsWith("/unzip:"))
                {
                    // IndexOf finds the switch's own colon, so "/unzip:C:\pkg.zip" yields
                    // "C:\pkg.zip" with the drive colon intact.
                    var unzipFile = updaterType.Substring(updaterType.IndexOf(":") + 1);
                    updaterParams = new UpdaterParams
                    {
                        CallType = UpdaterCallType.Unzip,
                        ZipFile = unzipFile,
                        ProductName = null,
                    };
                }
                else if (updaterType.StartsWith("/update:"))
                {
                    var updateFile = updaterType.Substring(updaterType.IndexOf(":") + 1);
                    // Deletion happens only after reading and verifying succeed. If either step
                    // throws, the file stays and the catch below sets exit code 3.
                    updaterParams = JsonHelper.DeserializeAndVerify<UpdaterParams>(File.ReadAllText(updateFile));
                    File.Delete(updateFile);

                    // If the file carries no product name, the running process's product name is
                    // used.
                    if (string.IsNullOrEmpty(updaterParams.ProductName))
                    {
                        updaterParams.ProductName = DorlaTorProcess.ProductName;
                    }
                }
                else if (updaterType.StartsWith("/install:"))
                {
                    var installFile = updaterType.Substring(updaterType.IndexOf(":") + 1);
                    updaterParams = new UpdaterParams
                    {
                        CallType = UpdaterCallType.Install,
                        ZipFile = installFile,
                        ProductName = null,
                    };
                }
                else
                {
                    logger.Error($"Invalid command line: {CommandLine}");
                    Exit();
                    return;
                }

                if (args.Length > 1)
                {
                    // Extra arguments are joined with single spaces, so ["/install:a.zip", "-q",
                    // "x"] gives "-q x". Original quoting is not kept.
                    updaterParams.CallTypeSettings = string.Join(" ", args.Skip(1));
                    logger.Info($"CallTypeSettings: {updaterParams.CallTypeSettings}");
                }

                // The same context and handler instances are passed to every step and to the
                // workflow, so they share one state.
                UpdateCommand context = new UpdateCommand(updaterParams);
                CommandHandler backgroundProcessManager = new CommandHandler(context);
                UpdateWorkflow updaterExecutor = new UpdateWorkflow(new InstallStep(context, backgroundProcessManager), new RollbackStep(context), backgroundProcessManager, context);

                var executorResult = await updaterExecutor.ExecuteAsync();
                logger.Info($"Updater command execution finished with result {executorResult}");
                // The workflow's result value becomes the process exit code directly.
                ExitCode = (int)executorResult;
                
            }
            catch (Exception e)
            {
                // Any exception maps to 3, and Exit below still shuts logging down.
                ExitCode = 3;
                logger.Error(e, "Unknown update error");
            }

            Exit();
        }

        private static LoggingConfiguration InitNLog(bool useTempLogDir = false)
        {
            // The logDir, assemblyVersion and os values are published through
            // GlobalDiagnosticsContext so that layouts loaded later can refer to them. The console
            // target is added only in an interactive session.
            var logDir = useTempLogDir ?
                Path.Combine(GetFolderPath(SpecialFolder.Windows), "Temp") :
                DorlaTorProcess.GetLogsDirectory();

            GlobalDiagnosticsContext.Set("logDir", logDir);
            GlobalDiagnosticsContext.Set("assemblyVersion", Assembly.GetEntryAssembly().GetName().Version);
            GlobalDiagnosticsContext.Set("os", OSVersion.VersionString);

            var setup = LogManager.Setup().AddTaskId();
            var newConfig = new LoggingConfiguration(setup.LogFactory);

            if (UserInteractive)
            {
                var consoleTarget = new ColoredConsoleTarget("console")
                {
                    Layout = @"${date:format=HH\:mm\:ss} | ${level} | ${message} ${exception:format=tostring}"
                };

                newConfig.AddTarget(consoleTarget);
                newConfig.LoggingRules.Add(new LoggingRule("*", LogLevel.Trace, consoleTarget));
            }

            // The base configuration is loaded before NLogSettingsApplier edits
            // LogManager.Configuration under the "updater" name. ReconfigExistingLoggers then
            // applies the result to loggers that already exist.
            setup.LoadConfiguration(newConfig);

            var logSettings = new LogSettingsLoader().Load();
            NLogSettingsApplier.Apply(LogManager.Configuration, logSettings, "updater");

            LogManager.ReconfigExistingLoggers();

            return LogManager.Configuration;
        }

        private static void Exit()
        {
            // Flushing before Shutdown writes out buffered messages.
            LogManager.Flush();
            LogManager.Shutdown();
        }
    }
}
