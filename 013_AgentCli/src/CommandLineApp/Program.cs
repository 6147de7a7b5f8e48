/*
 * Runs a command-line client: it parses "component command args", sets up NLog, and sends the
 * command to a handler for agent, network, environment or help. MainAsync configures logging
 * first, then parses the arguments. Parsing may switch the shared OutputWriter to JSON before any
 * output is written. RunComponentAsync then starts an AlveDorClient and runs the handler. On
 * IpcDisconnectedException it retries itself, counting tries in the static Attempt field.
 */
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

using DorlaTor.Core;
using DorlaTor.Core.NamedPipesIpc;

using DorlaTor.Ipc.ClientBridge;

using CommandLineApp.Agent;
using CommandLineApp.EnvironmentInfo;
using CommandLineApp.Help;
using CommandLineApp.Network;
using CommandLineApp.Output;


namespace CommandLineApp
{
    public class Program
    {
        /// <summary>
        /// Retry counter shared across the recursive RunComponentAsync calls; MainAsync resets it
        /// to zero.
        /// </summary>
        static int Attempt;
        static NLog.Logger logger;

        /// <summary>
        /// Returns false when fewer than two arguments are given. For example,
        /// ["agent","status","--JSON","x"] gives component "agent", command "status" and
        /// commandArgs ["x"], and turns on JSON output.
        /// </summary>
        static bool ParseCommandLine(string[] args, out string component, out string command, out string[] commandArgs)
        {
            component = null;
            command = null;
            commandArgs = new string[0];

            if (args.Length < 2)
                return false;

            component = args[0];
            command = args[1];
            commandArgs = args.Skip(2).ToArray();

            // The "--json" flag is matched without regard to case and may appear anywhere after
            // the command.
            string isJsonOutputArg = commandArgs.FirstOrDefault(arg => "--json".Equals(arg, StringComparison.InvariantCultureIgnoreCase));
            if (isJsonOutputArg != null)
            {
                commandArgs = commandArgs.Except(new[] { isJsonOutputArg }).ToArray();
                // Replaces the shared OutputWriter before MainAsync fetches it, so every later
                // message uses JSON formatting.
                OutputWriter.SetInstance(new OutputWriter(true));
            }

            return true;
        }

        static void Main(string[] args)
        {
            // Blocks the synchronous entry point until all async work, including retry delays, has
            // finished.
            MainAsync(args).GetAwaiter().GetResult();
        }

        public static async Task MainAsync(string[] args)
        {
            // Must run before GetCurrentClassLogger so the logger uses the configuration loaded
            // here.
            ConfigureLogger();

            logger = NLog.LogManager.GetCurrentClassLogger();
            Attempt = 0;

            Version version = Assembly.GetEntryAssembly().GetName().Version;
            logger.Info($"{DorlaTorProcess.ProductName} v.{version}");

            logger.Info("Run command: " + String.Join(" ", args));
            if (!ParseCommandLine(args, out string component, out string command, out string[] commandArgs))
            {
                logger.Info("Unable to parse command line, show usage help message");
                // Null command and arguments show the general usage text.
                new HelpCommand().Execute(null, null);
                return;
            }

            OutputWriter output = OutputWriter.GetInstance();
            // Written only after parsing, so the banner already follows the --json choice.
            output.Message($"{DorlaTorProcess.ProductName} v.{version}");

            await RunComponentAsync(component, command, commandArgs);

            output.Flush();

            LogManager.Flush();
            LogManager.Shutdown();
        }

        /// <summary>
        /// Creates and starts a new client on every attempt. The client is started even for the
        /// environment and help components, which do not use it.
        /// </summary>
        public static async Task RunComponentAsync(string component, string command, string[] commandArgs)
        {
            const int maxAttempts = 5;
            const int delay = 10000;

            try
            {
                AlveDorClient service = new AlveDorClient(60);
                await service.StartAsync();

                if ("agent".Equals(component, StringComparison.InvariantCultureIgnoreCase))
                    await new AgentCommandHandler(service).HandleCommand(command, commandArgs);

                else if ("network".Equals(component, StringComparison.InvariantCultureIgnoreCase))
                    await new NetworkCommandHandler(service).HandleCommand(command, commandArgs);

                else if ("environment".Equals(component, StringComparison.InvariantCultureIgnoreCase))
                    new EnvironmentCommandHandler().HandleCommand(command, commandArgs);

                else if ("help".Equals(component, StringComparison.InvariantCultureIgnoreCase))
                    new HelpCommand().Execute(command, commandArgs);

                else
                    new HelpCommand().Execute(null, null);
            }
            catch (IpcDisconnectedException ex)
            {
                // With maxAttempts 5, there are up to six tries in total: five retries, each 10
                // seconds apart, and then a final error report.
                if (Attempt >= maxAttempts)
                {
                    logger.Error($"Error accessing service after {Attempt} retries: {ex.Message}");
                    OutputWriter.GetInstance().Error($"Error accessing service after {Attempt} retries: {ex.Message}");
                }
                else
                {
                    Attempt++;
                    OutputWriter.GetInstance().Help($"Error accessing service, retrying {Attempt} of {maxAttempts}...");
                    logger.Info($"Error accessing service, retrying {Attempt} of {maxAttempts}...");
                    await Task.Delay(delay);
                    // The retry calls this method recursively with the same arguments. Any
                    // exception other than a disconnect, raised in a later try, is still caught by
                    // that call's own handlers.
                    await RunComponentAsync(component, command, commandArgs);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Service error:");
                OutputWriter.GetInstance().Error("Service error: " + ex.Message);
            }
        }

        static LoggingConfiguration ConfigureLogger()
        {
            // These global values are made available to the NLog config layouts, such as the log
            // directory used in file paths.
            GlobalDiagnosticsContext.Set("logDir", DorlaTorProcess.GetLogsDirectory());
            GlobalDiagnosticsContext.Set("assemblyVersion", (object)Assembly.GetEntryAssembly().GetName().Version);

            string configPath = Path.Combine(DorlaTorProcess.ExeDir, "Cli.NLog.config");
            Stream configStream;
            // A Cli.NLog.config placed next to the executable takes priority over the embedded
            // default.
            if (File.Exists(configPath))
            {
                configStream = File.OpenRead(configPath);
            }
            else
            {
                // Single throws unless exactly one embedded resource name ends with "NLog.config".
                string resourceName = Assembly.GetExecutingAssembly().GetManifestResourceNames().Single(name => name.EndsWith("NLog.config"));
                configStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            }

            using (configStream)
            using (XmlReader reader = XmlReader.Create(configStream))
            {
                XmlLoggingConfiguration config = new XmlLoggingConfiguration(reader, null);
                // In a non-interactive session, every rule that writes to a console target is
                // removed. The list is copied first, because rules cannot be removed from the
                // collection while it is being enumerated.
                if (!Environment.UserInteractive)
                {
                    foreach (LoggingRule rule in config.LoggingRules.Where(lr => lr.Targets != null && lr.Targets.Any(IsConsoleTarget)).ToList())
                        config.LoggingRules.Remove(rule);
                }
                LogManager.Configuration = config;
            }

            return LogManager.Configuration;
        }

        /// <summary>
        /// Unwraps a chain of wrapper targets to the innermost one. For example, an async wrapper
        /// around a ColoredConsoleTarget counts as a console target. If a wrapper holds no target,
        /// the innermost is null and the result is false.
        /// </summary>
        static bool IsConsoleTarget(Target target)
        {
            if (target == null)
                return false;

            Target innermost = target;
            for (WrapperTargetBase wrapper = target as WrapperTargetBase; wrapper != null; wrapper = wrapper.WrappedTarget as WrapperTargetBase)
                innermost = wrapper.WrappedTarget;

            return innermost is ConsoleTarget || innermost is ColoredConsoleTarget;
        }
    }
}
