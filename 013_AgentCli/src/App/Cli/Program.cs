/*
 * Entry point for a command-line tool. It configures NLog, logs the version and the raw arguments,
 * and splits the arguments into a component, a command and the remaining arguments. It then routes
 * them to a handler, most of which talk to a service through an IPC client. If there are too few
 * arguments, usage help is shown instead. All user-facing output goes through the shared
 * OutputLogger instance, which a "--json" flag replaces before anything is printed; captured JSON
 * is written after dispatch, and then NLog is flushed and shut down.
 */
using DorlaTor.Core.Misc;
using NLog;
using DorlaTor.Core;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using NLog.Config;
using NLog.Targets;
using NLog.Targets.Wrappers;

namespace App.Cli
{
    public class CliProgram
    {
        /// <summary>
        /// Counts disconnect retries across the recursive DispatchAsync calls; RunAsync resets it
        /// to zero for each run.
        /// </summary>
        private static int _retryCount;
        /// <summary>
        /// Assigned in RunAsync only after logging is configured, so the catch blocks in
        /// DispatchAsync depend on RunAsync having run first.
        /// </summary>
        private static Logger _logger;

        /// <summary>
        /// Needs at least a component and a command; for example ["agent","status","--JSON","x"]
        /// gives component "agent", command "status" and commandArgs ["x"], while fewer than two
        /// arguments return false with null outputs.
        /// </summary>
        private static bool TryParseArgs(string[] args, out string component, out string command, out string[] commandArgs)
        {
            component = null;
            command = null;
            commandArgs = Array.Empty<string>();
            if (args.Length < 2)
            {
                return false;
            }
            
            component = args[0];
            command = args[1];
            commandArgs = args.Skip(2).ToArray();
            // The flag is matched case-insensitively, but Except then removes arguments equal to
            // that first match and returns distinct elements, so repeated arguments also collapse
            // to one.
            var j = commandArgs.FirstOrDefault(x => "--json".Equals(x, StringComparison.InvariantCultureIgnoreCase));
            if (j != null)
            {
                commandArgs = commandArgs.Except(new[] { j }).ToArray();
                // This swap happens before RunAsync prints the version line, so that line and all
                // later output go through the new instance.
                ConsoleOutput.OutputLogger.SetInstance(new ConsoleOutput.OutputLogger(true));
            }
            
            return true;
        }

        /// <summary>
        /// Blocks on RunAsync with GetAwaiter().GetResult(), so exceptions surface unwrapped rather
        /// than as an AggregateException.
        /// </summary>
        private static void Main(string[] args)
        {
            RunAsync(args).GetAwaiter().GetResult();
        }
        
        public static async Task RunAsync(string[] args)
        {
            // Logging is configured before the class logger is fetched, so the logger uses the
            // loaded rules.
            ConfigureLogging();
            _logger = LogManager.GetCurrentClassLogger();

            _retryCount = 0;
            
            var version =  Assembly.GetEntryAssembly().GetName().Version;
            
            _logger.Info($"{DorlaTorProcess.ProductName} v.{version}");
            _logger.Info("Run command: " + string.Join(" ", args));
            
            if (!TryParseArgs(args, out var component, out var command, out var commandArgs))
            {
                _logger.Info("Unable to parse command line, show usage help message");
                // Called with nulls, the same way DispatchAsync does for an unknown component.
                new CommandLine.UsageCommandHandler().Execute(null, null);
                return;
            }
            
            ConsoleOutput.OutputLogger.Instance.WriteLine($"{DorlaTorProcess.ProductName} v.{version}");
            
            await DispatchAsync(component, command, commandArgs);

            // Runs after dispatch so that values captured by handlers are emitted; Flush comes
            // before Shutdown so buffered log entries are written.
            ConsoleOutput.OutputLogger.Instance.WriteCapturedJson();
            LogManager.Flush();
            LogManager.Shutdown();
        }

        /// <summary>
        /// A Cli.NLog.config file beside the executable takes precedence; otherwise Single throws
        /// unless exactly one embedded resource name ends in "NLog.config".
        /// </summary>
        private static LoggingConfiguration ConfigureLogging()
        {
            GlobalDiagnosticsContext.Set("logDir", DorlaTorProcess.GetLogsDirectory());

            GlobalDiagnosticsContext.Set("assemblyVersion", Assembly.GetEntryAssembly().GetName().Version);

            String localConfigFilename = Path.Combine(DorlaTorProcess.ExeDir, "Cli.NLog.config");
            
            Stream nlogConfigStream;
            
            if (File.Exists(localConfigFilename))
            {
                nlogConfigStream = File.OpenRead(localConfigFilename);
            }
            else
            {
                String resourceConfigName = Assembly.GetExecutingAssembly().GetManifestResourceNames()
                    .Single(n => n.EndsWith("NLog.config"));

                nlogConfigStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceConfigName);
            } 
           
            var setupBuilder = LogManager.Setup()
                .AddTaskId(); // Add 'taskid' into NLog-Layout

            using (nlogConfigStream)
            using (var reader = System.Xml.XmlReader.Create(nlogConfigStream))
            {
                // The logDir and assemblyVersion values set in the global context above are
                // available to layouts in this configuration.
                LoggingConfiguration config = new XmlLoggingConfiguration(reader, null, setupBuilder.LogFactory);

                // remove console logger
                if (!Environment.UserInteractive)
                {
                    // When not user-interactive, any rule with a console target, even a wrapped
                    // one, is removed as a whole, including its other targets; ToList snapshots
                    // the matches so the collection is not changed while it is being enumerated.
                    foreach (var lr in config.LoggingRules.Where(lr => lr.Targets?.Any(IsConsoleTarget) == true)
                                 .ToList())
                    {
                        config.LoggingRules.Remove(lr);
                        
                    }
                }

                setupBuilder.LoadConfiguration(config);
            }

            return LogManager.Configuration;
        }

        /// <summary>
        /// Unwraps nested wrappers, so an async wrapper around a buffering wrapper around a
        /// ColoredConsoleTarget still counts as console.
        /// </summary>
        private static bool IsConsoleTarget(Target t)
        {
            if (t == null)
                return false;

            Target t2 = t;
            while (t2 is WrapperTargetBase wtb)
            {
                t2 = wtb.WrappedTarget;
            }

            return t2 is ConsoleTarget or ColoredConsoleTarget;
        }

        /// <summary>
        /// Component names match case-insensitively; StartAsync runs before the component check, so
        /// a connection failure is reported even for help or environment, which do not use the
        /// client.
        /// </summary>
        public static async Task DispatchAsync(string component, string command, string[] commandArgs)
        {
            try
            {
                var ipc = new ProfileServices.DorlaTorIpcClient(60);
                await ipc.StartAsync();

                if ("agent".Equals(component, StringComparison.InvariantCultureIgnoreCase))
                {
                    await new AgentCommands.AgentCommandHandler(ipc).ExecuteAsync(command, commandArgs);
                }
                else if ("network".Equals(component, StringComparison.InvariantCultureIgnoreCase))
                {
                    await new NetworkCommands.NetworkCommand(ipc).ExecuteAsync(command, commandArgs);
                }
                else if ("environment".Equals(component, StringComparison.InvariantCultureIgnoreCase))
                {
                    new EnvironmentCommands.EnvironmentCommandHandler().Execute(command, commandArgs);
                }
                else if ("help".Equals(component, StringComparison.InvariantCultureIgnoreCase))
                {
                    new CommandLine.UsageCommandHandler().Execute(command, commandArgs);
                }
                else if ("test".Equals(component, StringComparison.InvariantCultureIgnoreCase))
                {
                    await new TestCommands.TestCommandHandler(ipc).RunTestAsync(command, commandArgs);
                }
                else
                {
                    new CommandLine.UsageCommandHandler().Execute(null, null);
                }
            }
            catch (DorlaTor.Core.NamedPipesIpc.IpcDisconnectedException pex)
            {
                // Each retry waits 10 seconds and calls DispatchAsync again with the shared
                // counter, allowing six attempts in all; the final failure reports "after 5
                // retries".
                if (_retryCount < 5)
                {
                    _retryCount++;
                    ConsoleOutput.OutputLogger.Instance.Help($"Error accessing service, retrying {_retryCount} of 5...");
                    _logger.Info($"Error accessing service, retrying {_retryCount} of 5...");
                    await Task.Delay(10000);
                    await DispatchAsync(component, command, commandArgs);
                }
                else
                {
                    _logger.Error($"Error accessing service after {_retryCount} retries: {pex.Message}");
                    ConsoleOutput.OutputLogger.Instance.WriteError(
                        $"Error accessing service after {_retryCount} retries: {pex.Message}");
                }
            }
            catch (Exception ex)
            {
                // Any other failure is logged with its stack trace, shown to the user by message
                // only, and not retried.
                _logger.Error(ex, "Service error:");
                ConsoleOutput.OutputLogger.Instance.WriteError("Service error: " + ex.Message);
            }
        }
    }
}

namespace App.Environments
{
    public enum DeploymentEnvironment
    {
        /// <summary>
        /// Unknown is -1, so the default value 0 of this enum is Production.
        /// </summary>
        Unknown = -1,
        Production = 0,
        Staging = 1,
        Integration = 2
    }
}
