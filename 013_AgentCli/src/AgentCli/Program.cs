/*
 * Runs a command-line client that takes arguments of the form "component command args...", sets up
 * NLog, opens a named-pipe IPC client and passes the command to a handler chosen by the component
 * name. RunAsync configures logging, parses the arguments and shows usage help if there are fewer
 * than two. Otherwise it calls ExecuteComponentAsync, then writes any captured JSON output and
 * shuts logging down. ExecuteComponentAsync calls itself again when the IPC connection drops,
 * counting attempts in the static _retryCount that RunAsync resets. A --json argument after the
 * command switches the shared OutputLogger into JSON capture before dispatch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using NLog;
using NLog.Config;
using NLog.Targets;
using NLog.Targets.Wrappers;
using DorlaTor.Core;
using DorlaTor.Core.Misc;
using DorlaTor.Core.NamedPipesIpc;
using AgentCommands;
using CommandLine;
using ConsoleOutput;
using EnvironmentCommands;
using NetworkCommands;
using ProfileServices;
using TestCommands;

namespace AgentCli
{
    public class Program
    {
        private static Logger Logger;

        static void Main(string[] args)
        {
            // Blocks on the async entry point so Main does not return before the command finishes.
            RunAsync(args).GetAwaiter().GetResult();
        }

        public static async Task RunAsync(string[] args)
        {
            // Logging is configured first so the version and command-line lines below go to the
            // configured targets.
            LogSetup();
            Logger = LogManager.GetCurrentClassLogger();
            // Reset on each run so every invocation starts with the full five retries.
            _retryCount = 0;

            var exeVersion = Assembly.GetEntryAssembly().GetName().Version;
            Logger.Info($"{DorlaTorProcess.ProductName} v.{exeVersion}");
            Logger.Info("Run command: " + string.Join(" ", args));
            // On this early return, no IPC client is created, and the JSON write, flush and
            // shutdown at the end are not reached.
            if (!ParseCommand(args, out string component, out string command, out string[] commandArgs))
            {
                Logger.Info("Unable to parse command line, show usage help message");
                new UsageCommandHandler().Execute(null, null);
                return;
            }
            // Read only after ParseCommand, because --json may have replaced the shared instance.
            var output = OutputLogger.Instance;
            output.Title($"{DorlaTorProcess.ProductName} v.{exeVersion}");

            await ExecuteComponentAsync(component, command, commandArgs);

            // Flush and Shutdown come after the JSON write, so buffered log entries are written
            // out before the process exits.
            OutputLogger.Instance.WriteCapturedJson();
            LogManager.Flush();
            LogManager.Shutdown();
        }
        /// <summary>
        /// Shared by the recursive retries in ExecuteComponentAsync, which allow at most 5 retries,
        /// so 6 attempts in total.
        /// </summary>
        private static int _retryCount = 0;
        /// <summary>
        /// Component names are matched case-insensitively, and unknown ones show usage help. Each
        /// attempt creates and starts a fresh IPC client (argument 60), even for environment and
        /// help, which never receive it.
        /// </summary>
        public static async Task ExecuteComponentAsync(string component, string command, string[] commandArgs)
        {
            try
            {
                var ipc = new DorlaTorIpcClient(60);
                await ipc.StartAsync();
                if ("agent".Equals(component, StringComparison.InvariantCultureIgnoreCase))
                {
                    await new AgentCommandHandler(ipc).ExecuteAsync(command, commandArgs);
                }
                else if ("network".Equals(component, StringComparison.InvariantCultureIgnoreCase))
                {
                    await new NetworkCommand(ipc).ExecuteAsync(command, commandArgs);
                }
                else if ("environment".Equals(component, StringComparison.InvariantCultureIgnoreCase))
                {
                    new EnvironmentCommandHandler().Execute(command, commandArgs);
                }
                else if ("help".Equals(component, StringComparison.InvariantCultureIgnoreCase))
                {
                    new UsageCommandHandler().Execute(command, commandArgs);
                }
                else if ("test".Equals(component, StringComparison.InvariantCultureIgnoreCase))
                {
                    await new TestCommandHandler(ipc).RunTestAsync(command, commandArgs);
                }
                else
                {
                    new UsageCommandHandler().Execute(null, null);
                }
                ipc = null;
            }
            catch (IpcDisconnectedException ex)
            {
                // Trace: the first disconnect sets the count to 1 and calls again. After the fifth
                // retry also disconnects, the count is 5, and the next catch reports "after 5
                // retries". Retries follow at once, with no delay.
                if (_retryCount < 5)
                {
                    _retryCount++;
                    OutputLogger.Instance.Help($"Error accessing service, retrying {_retryCount} of 5...");
                    Logger.Info($"Error accessing service, retrying {_retryCount} of 5...");
                    // Re-runs the whole command from the start, including a new IPC connection, so
                    // partly done work may repeat.
                    await ExecuteComponentAsync(component, command, commandArgs);
                }
                else
                {
                    Logger.Error($"Error accessing service after {_retryCount} retries: {ex.Message}");
                    OutputLogger.Instance.WriteError($"Error accessing service after {_retryCount} retries: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                // Any other failure, including one from StartAsync, is logged with its stack trace
                // and reported once, without a retry.
                Logger.Error(ex, "Service error:");
                OutputLogger.Instance.WriteError("Service error: " + ex.Message);
            }
        }
        /// <summary>
        /// Loads Cli.NLog.config from the executable's folder if it exists, otherwise the embedded
        /// resource ending in "NLog.config". Single throws if no resource or more than one matches.
        /// The returned configuration is ignored by RunAsync.
        /// </summary>
        private static LoggingConfiguration LogSetup()
        {
            // Set before the configuration is loaded, so layouts in the config can refer to these
            // global diagnostics values.
            GlobalDiagnosticsContext.Set("logDir", DorlaTorProcess.GetLogsDirectory());
            GlobalDiagnosticsContext.Set("assemblyVersion", Assembly.GetEntryAssembly().GetName().Version);

            var logFile = Path.Combine(DorlaTorProcess.ExeDir, "Cli.NLog.config");
            Stream configStream;
            if (File.Exists(logFile))
                configStream = File.OpenRead(logFile);
            else
            {
                var configFile = Assembly.GetExecutingAssembly().GetManifestResourceNames().Single(n => n.EndsWith("NLog.config"));
                configStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(configFile);
            }

            var builder = LogManager.Setup().AddTaskId();
            // Disposes the stream, whether a file or a resource, once the XML reader is done with
            // it.
            using (configStream)
            using (var r = XmlReader.Create(configStream))
            {
                var config = new XmlLoggingConfiguration(r, null, builder.LogFactory);
                // When the session is not interactive, every rule that writes to a console target
                // is removed. ToList takes a snapshot first, so removing rules does not change the
                // collection while it is being enumerated.
                if (!Environment.UserInteractive)
                {
                    foreach (var lr in config.LoggingRules.Where(lr => lr.Targets != null && lr.Targets.Any(IsConsoleTarget)).ToList())
                    {
                        config.LoggingRules.Remove(lr);
                    }
                }
                builder.LoadConfiguration(config);
            }

            return LogManager.Configuration;
        }
        /// <summary>
        /// Unwraps any number of nested wrapper targets, for example an async wrapper around a
        /// console target, before checking the innermost type. A null target gives false.
        /// </summary>
        static bool IsConsoleTarget(Target target)
        {
            if (target == null)
                return false;
            Target t = target;

            NLog.Targets.Wrappers.WrapperTargetBase w;
            while ((w = t as WrapperTargetBase) != null)
                t = w.WrappedTarget;

            return t is ConsoleTarget || t is ColoredConsoleTarget;
        }

        /// <summary>
        /// Example: "agent status --json x" gives component "agent", command "status", commandArgs
        /// ["x"] and JSON mode. With fewer than two arguments, it returns false with null names and
        /// empty args.
        /// </summary>
        private static bool ParseCommand(string[] args, out string component, out string command, out string[] commandArgs)
        {
            component = null;
            command = null;
            commandArgs = new string[0];

            if (args.Length < 2)
                return false;

            component = args[0];
            command = args[1];
            commandArgs = args.Skip(2).ToArray();

            // global command-line parameters
            string json = commandArgs.FirstOrDefault(arg => "--json".Equals(arg, StringComparison.InvariantCultureIgnoreCase));
            if (json != null)
            {
                // Except is a set operation, so it removes the flag and also collapses duplicate
                // arguments: [a, a, --json] becomes [a].
                commandArgs = commandArgs.Except(new [] { json }).ToArray();
                // Replaces the process-wide OutputLogger instance used by all later output calls.
                OutputLogger.SetInstance(new OutputLogger(true));
            }
            return true;
        }


    }
}
