/*
 * Handles the environment component's commands. Execute matches the command name
 * case-insensitively and then does one of three things: reports the stored environment, rewrites
 * it through ConfigurationManager, or stops and restarts the local service and UI processes.
 * Changes go through a backup file beside the executable: BackupEnvironment records the value from
 * before the first change, and RestoreEnvironment writes it back. Rewrites taken from a command
 * argument are checked by reading CurrentEnvironment back, and restarts make new values take
 * effect. The deprecated set command turns a kind name into a host, and DetectEnvironment maps a
 * stored host back to a kind by its suffix.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ConsoleOutput;
using NLog;
using DorlaTor.Core;

namespace EnvironmentCommands
{
    public class EnvironmentCommandHandler
    {
        /// <summary>
        /// One NLog logger is shared by all instances, and every command reports both here and to
        /// the console output.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Directory of the running executable, without a trailing separator. The three path
        /// helpers fall back to "." when it is null, so their files then resolve against the
        /// working directory.
        /// </summary>
        private readonly string baseDirectory;

        /// <summary>
        /// The backup sits next to the executable, so all runs of the command share one backup
        /// file.
        /// </summary>
        private string GetBackupFilePath()
        {
            return Path.Combine(baseDirectory ?? ".", "environmentBackup.json");
        }
        /// <summary>
        /// StopProcess uses this path's file name without extension as the process name to look
        /// for, and RestartService uses it as the launch target.
        /// </summary>
        private string GetServiceExecutablePath()
        {
            return Path.Combine(baseDirectory ?? ".", "Zenrora.Service.exe");
        }
        /// <summary>
        /// StopProcess and RestartService use this path the same way as the service path.
        /// </summary>
        private string GetUiExecutablePath()
        {
            return Path.Combine(baseDirectory ?? ".", "Zenrora.exe");
        }

        /// <summary>
        /// Commands are compared case-insensitively in a fixed order. An unmatched name prints an
        /// error and a help hint instead of throwing.
        /// </summary>
        public void Execute(string command, string[] arguments)
        {
            if ("display".Equals(command, System.StringComparison.InvariantCultureIgnoreCase))
            {
                // Prints the detected kind's enum name, such as Staging or Unknown, rather than
                // the stored string.
                var environment = DetectEnvironment();
                var environmentName = environment.ToString();
                logger.Info(environmentName);
                OutputLogger.Instance.WriteResult(environmentName);
            }
            else if ("display-env".Equals(command, System.StringComparison.InvariantCultureIgnoreCase))
            {
                // Prints the raw stored value without interpreting it.
                var environmentNatives = ConfigurationManager.CurrentEnvironment;
                logger.Info(environmentNatives);
                OutputLogger.Instance.WriteResult(environmentNatives);
            }
            else if ("set-env".Equals(command, System.StringComparison.InvariantCultureIgnoreCase))
            {
                //Set environment
                //usage: environment set-env <environment>
                if (!arguments.Any())
                {
                    logger.Error("Invalid environment set arguments");
                    OutputLogger.Instance.WriteError("invalid environment set arguments");
                    ShowHelp();
                }
                else
                {
                    // The backup is taken before the update, and only if none exists yet. Repeated
                    // set-env calls therefore keep the value from before the first change, and
                    // clear-env returns to it.
                    BackupEnvironment();
                    var environment = arguments[0];
                    // The value is stored as given, with no check against known kinds, so any host
                    // string is accepted.
                    ConfigurationManager.UpdateEnvironment(environment);

                    // A mismatch on read-back is reported, but the command goes on, so a requested
                    // /r restart and the final done lines still happen.
                    if (ConfigurationManager.CurrentEnvironment != environment)
                    {
                        logger.Error("Failed to set environment to " + environment);
                        OutputLogger.Instance.WriteError("Failed to set environment to " + environment);
                    }

                    // /r is honoured only as the second of exactly two arguments. For example,
                    // "set-env host /r" restarts, but "set-env host x /r" does not.
                    if (arguments.Length == 2 && arguments[1].Equals("/r", StringComparison.InvariantCultureIgnoreCase))
                    {
                        logger.Info("Restarting Service...");
                        OutputLogger.Instance.WriteResult("Restarting Service...");
                        // Passing false also stops and relaunches the UI, not just the service.
                        RestartService(false);
                    }

                    OutputLogger.Instance.WriteResult("done.");
                    OutputLogger.Instance.Result("done");
                }
            }
            else if ("set".Equals(command, System.StringComparison.InvariantCultureIgnoreCase))
            {
                // set \[environment]
                if (!arguments.Any())
                {
                    logger.Error("Invalid environment set arguments");
                    OutputLogger.Instance.WriteError("invalid environment set arguments");
                    ShowHelp();
                }
                else
                {
                    // Only the first argument is read; any others are ignored.
                    var environmentArg = arguments[0];

                    // Kind names parse case-insensitively, so "production" and "PRODUCTION" both
                    // match. A name that fails to parse goes to the else branch, which prints an
                    // error and the help.
                    if (Enum.TryParse(typeof(EnvironmentModels.EnvironmentKind), environmentArg, true, out object parsedEnvironment))
                    {
                        // Detection reads the stored value as an absolute URI, or else as a bare
                        // host name.
                        var currentEnvironment = DetectEnvironment();
                        // The current kind must be known because it decides whether any change is
                        // needed. An unknown stored value aborts before anything is written.
                        if (currentEnvironment == EnvironmentModels.EnvironmentKind.Unknown)
                        {
                            logger.Error("Failed to detect the environment");
                            OutputLogger.Instance.WriteError("Failed to detect the environment");
                            return;
                        }

                        // When the requested kind already matches the detected one, the update and
                        // restart are skipped and only done is printed. Unlike set-env, this path
                        // writes no backup.
                        if (parsedEnvironment != null && (EnvironmentModels.EnvironmentKind)parsedEnvironment != currentEnvironment)
                        {
                            EnvironmentModels.EnvironmentKind environment = (EnvironmentModels.EnvironmentKind)parsedEnvironment;

                            string hostName;
                            // Each suffix here is one that DetectEnvironment tests, so a host
                            // stored here detects back as the same kind. For example, Staging
                            // gives ProductName + ".biz", which ends with .biz.
                            switch (environment)
                            {
                                case EnvironmentModels.EnvironmentKind.Production:
                                    hostName = DorlaTorProcess.ProductName + ".com";
                                    break;
                                case EnvironmentModels.EnvironmentKind.Staging:
                                    hostName = DorlaTorProcess.ProductName + ".biz";
                                    break;
                                case EnvironmentModels.EnvironmentKind.Integration:
                                    hostName = DorlaTorProcess.ProductName + ".in";
                                    break;
                                // Any other parsed kind, such as Unknown given by name, has no
                                // host and stops here without writing.
                                default:
                                    logger.Error($"Incorrect environment {parsedEnvironment}");
                                    OutputLogger.Instance.WriteError($"Incorrect environment {parsedEnvironment}");
                                    return;
                            }

                            ConfigurationManager.UpdateEnvironment(hostName);

                            // Unlike set-env, a failed read-back here stops the command before any
                            // restart.
                            if (ConfigurationManager.CurrentEnvironment != hostName)
                            {
                                logger.Error($"Failed to set environment to {parsedEnvironment}");
                                OutputLogger.Instance.WriteError($"Failed to set environment to {parsedEnvironment}");
                                return;
                            }

                            // The restart always runs on this path and includes the UI. An
                            // exception from it is reported, and the done lines are then skipped.
                            try
                            {
                                RestartService(false);
                            }
                            catch (Exception e)
                            {
                                logger.Error($"Failed to restart the service. {e}");
                                OutputLogger.Instance.WriteError($"Failed to restart the service. {e}");
                                return;
                            }
                        }


                        OutputLogger.Instance.WriteResult("done.");
                        OutputLogger.Instance.Result("done");
                    }
                    else
                    {
                        logger.Error("Invalid environment set arguments: " + environmentArg);
                        OutputLogger.Instance.WriteError("invalid environment set arguments: " + environmentArg);
                        ShowHelp();
                    }
                }
            }
            else if ("get-env-metadata".Equals(command, System.StringComparison.InvariantCultureIgnoreCase))
            {
                // get-env-metadata
                foreach (KeyValuePair<string, string> pair in ConfigurationManager.AppSettingsEnumerable)
                {
                    // Lists every app setting as a named key and value pair; nothing is changed.
                    logger.Info(pair.Key, pair.Value?.ToString());
                    OutputLogger.Instance.WriteNamedLine(pair.Key, pair.Value?.ToString());
                }
            }
            else if ("set-env-metadata".Equals(command, System.StringComparison.InvariantCultureIgnoreCase))
            {
                // set-env-metadata \[key] \[value]
                if (arguments.Length < 2)
                {
                    logger.Error("invalid set-env-metadata arguments. set-env-metadata <key> <value>");
                    OutputLogger.Instance.WriteError("invalid set-env-metadata arguments. set-env-metadata <key> <value>");
                    ShowHelp();
                    return;
                }
                // Only the key and the value are read as data; a third argument is checked for /r
                // below.
                string key = arguments[0];
                string value = arguments[1];
                // The backup is taken for every key, including keys that change nothing below.
                BackupEnvironment();
                // Only this exact, case-sensitive key changes the stored environment. Any other
                // key writes nothing, yet the command still reports done.
                if (key == "Auth0.CallbackHost")
                {
                    ConfigurationManager.UpdateEnvironment(value);

                    if (ConfigurationManager.CurrentEnvironment != value)
                    {
                        logger.Error("Failed to set environment to " + value);
                        OutputLogger.Instance.WriteError("Failed to set environment to " + value);
                    }
                }

                // /r counts only as the third of exactly three arguments.
                if (arguments.Length == 3 && arguments[2].Equals("/r", StringComparison.InvariantCultureIgnoreCase))
                {
                    logger.Info("Restarting Service...");
                    OutputLogger.Instance.WriteResult("Restarting Service...");
                    RestartService(false);
                }

                OutputLogger.Instance.WriteResult("done.");
                OutputLogger.Instance.Result("done");
            }
            else if ("clear-env-metadata".Equals(command, System.StringComparison.InvariantCultureIgnoreCase) || "clear-env".Equals(command, System.StringComparison.InvariantCultureIgnoreCase))
            {
                // Nothing is restored when no backup exists. The backup file is not removed, so a
                // later set-env will not replace it, and clear-env keeps returning to the same
                // value.
                RestoreEnvironment();
                // /r counts only when it is the sole argument.
                if (arguments.Length == 1 && arguments[0].Equals("/r", System.StringComparison.InvariantCultureIgnoreCase))
                {
                    logger.Info("Restarting Service...");
                    OutputLogger.Instance.WriteResult("Restarting Service...");
                    RestartService(false);
                }

                OutputLogger.Instance.WriteResult("done.");
                OutputLogger.Instance.Result("done");
            }
            else if ("stop".Equals(command, System.StringComparison.InvariantCultureIgnoreCase))
            {
                logger.Info("Stopping service...");
                OutputLogger.Instance.WriteResult("Stop Service...");
                // Stops the service only; the UI keeps running and nothing is started again.
                StopProcess(GetServiceExecutablePath(), "stop -clearProfile");
                logger.Info("Service stopped...");
                OutputLogger.Instance.WriteResult("Stopping service done.");
                OutputLogger.Instance.Result("Stopping service done");
            }
            else if ("restart".Equals(command, System.StringComparison.InvariantCultureIgnoreCase))
            {
                logger.Info("Restarting Service...");
                OutputLogger.Instance.WriteResult("Restarting Service...");
                // Passing true restarts just the service and leaves the UI process alone.
                RestartService(true);
                OutputLogger.Instance.WriteResult("Restarting service done.");
                OutputLogger.Instance.Result("Restarting service done.");
            }
            else
            {
                // Falls through to here for any command name not matched above.
                logger.Error("Invalid environment command: " + command);
                OutputLogger.Instance.WriteError("Invalid environment command: " + command);
                OutputLogger.Instance.Help($"Please run {DorlaTorProcess.ProductName} help environment");
            }
        }

        /// <summary>
        /// Everything is stopped before anything starts. The order is: stop the service, stop the
        /// UI unless serviceOnly is set, launch the UI, and finally launch the service.
        /// </summary>
        private void RestartService(bool serviceOnly = false)
        {
            OutputLogger.Instance.WriteResult("Stop Service...");
            StopProcess(GetServiceExecutablePath(), "stop -clearProfile");

            if (!serviceOnly)
            {
                StopProcess(GetUiExecutablePath(), "/exit");
            }

            OutputLogger.Instance.WriteResult("Start Service...");
            if (!serviceOnly)
            {
                // The UI is launched before the service process.
                Process.Start(GetUiExecutablePath());
            }

            // The service starts with its standard error, input and output redirected to this
            // process, so nothing it writes appears on this console.
            var startInfo = new ProcessStartInfo(GetServiceExecutablePath())
            {
                RedirectStandardError = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };

            var process = new Process() { StartInfo = startInfo };
            process.Start();
        }

        /// <summary>
        /// Stops every running instance named after the executable's file name; for example, a path
        /// ending in App.Service.exe matches processes named App.Service. A graceful stop is tried
        /// first by launching the executable with stopArguments and waiting for that launch to
        /// exit. Instances still running after that get five seconds each before Kill. Any
        /// exception is swallowed, so callers carry on as if the stop succeeded.
        /// </summary>
        private void StopProcess(string executablePath, string stopArguments)
        {
            var exeName = Path.GetFileNameWithoutExtension(executablePath);
            try
            {
                // The stop command is launched only when an instance is running, so a stopped
                // process is not started just to be told to stop.
                if (Process.GetProcessesByName(exeName).Length != 0)
                {
                    Process.Start(executablePath, stopArguments)?.WaitForExit();
                }

                if (Process.GetProcessesByName(exeName).Length != 0)
                {
                    foreach (var process in Process.GetProcessesByName(exeName))
                    {
                        // The wait is 5,000 ms per process, taken in turn, so with n surviving
                        // instances the worst case is about n × 5 s.
                        if (!process.WaitForExit(5_000))
                        {
                            process.Kill();
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Writes only when no backup exists, so the first recorded value wins. The file holds the
        /// raw environment string as its whole content.
        /// </summary>
        private void BackupEnvironment()
        {
            if (!File.Exists(GetBackupFilePath()))
            {
                File.WriteAllText(GetBackupFilePath(), ConfigurationManager.CurrentEnvironment);
            }
        }

        /// <summary>
        /// Reads the whole file back as the environment string. A missing file leaves the stored
        /// value unchanged.
        /// </summary>
        private void RestoreEnvironment()
        {
            if (File.Exists(GetBackupFilePath()))
            {
                ConfigurationManager.UpdateEnvironment(File.ReadAllText(GetBackupFilePath()));
            }
        }

        /// <summary>
        /// Maps the stored environment to a kind by the suffix of its host; empty or whitespace
        /// gives Unknown, and a value that is not an absolute URI is read as a bare host name.
        /// </summary>
        private EnvironmentModels.EnvironmentKind DetectEnvironment()
        {
            var environment = ConfigurationManager.CurrentEnvironment;

            if (string.IsNullOrWhiteSpace(environment))
            {
                return EnvironmentModels.EnvironmentKind.Unknown;
            }

            var environmentHost = Uri.TryCreate(environment, UriKind.Absolute, out var parsedUri) ? parsedUri : new Uri("http://" + environment);
            // Suffixes are tested case-insensitively in the order .com, .biz, .in, and the first
            // match decides.
            if (environmentHost.Host.EndsWith(".com", System.StringComparison.InvariantCultureIgnoreCase))
            {
                return EnvironmentModels.EnvironmentKind.Production;
            }

            if (environmentHost.Host.EndsWith(".biz", System.StringComparison.InvariantCultureIgnoreCase))
            {
                return EnvironmentModels.EnvironmentKind.Staging;
            }

            if (environmentHost.Host.EndsWith(".in", System.StringComparison.InvariantCultureIgnoreCase))
            {
                return EnvironmentModels.EnvironmentKind.Integration;
            }
            return EnvironmentModels.EnvironmentKind.Unknown;
        }

        /// <summary>
        /// Static so that the usage handler can print it without an instance; it is also printed
        /// here after argument errors.
        /// </summary>
        public static void ShowHelp()
        {
            OutputLogger.Instance.Help("List of commands for environment:");
            OutputLogger.Instance.Help(" - display-env : prints the current environment");
            OutputLogger.Instance.Help(" - set-env <env>: change the selected environment. Changes will take affect after service restart only.");
            OutputLogger.Instance.Help(" - set-env <env> /r: change the selected environment, and restart the service");
            OutputLogger.Instance.Help(" - clear-env : revert environment selection. Changes will take affect after service restart only.");
            OutputLogger.Instance.Help(" - clear-env /r : revert environment selection, and restart the service");
            OutputLogger.Instance.Help(" - display : prints the current environment");
            OutputLogger.Instance.Help(" - get-env-metadata    : retrieve current metadata");
            OutputLogger.Instance.Help(" --- deprecated commands ---");
            OutputLogger.Instance.Help(" - set : change the selected environment (production,staging,integration)");
            OutputLogger.Instance.Help(" - set-env-metadata <key> <value>: set a field inside metadata. Changes will take affect after service restart only.");
            OutputLogger.Instance.Help(" - set-env-metadata <key> <value> /r: set a field inside metadata, and restart the service");
            OutputLogger.Instance.Help(" - clear-env-metadata: revert all metadata changes. Changes will take affect after service restart.");
            OutputLogger.Instance.Help(" - clear-env-metadata /r: revert all metadata changes, and restart the service.");
            OutputLogger.Instance.Help("");
            OutputLogger.Instance.Help("Examples:");
            OutputLogger.Instance.Help("environment display-env");
            OutputLogger.Instance.Help("environment set-env dev-sandbox.example");
            OutputLogger.Instance.Help("environment set-env eu2.region.example /r");
            OutputLogger.Instance.Help("environment get-env-metadata");
            OutputLogger.Instance.Help("environment clear-env /r");
            OutputLogger.Instance.Help(" --- deprecated commands ---");
            OutputLogger.Instance.Help("environment display");
            OutputLogger.Instance.Help("environment set production");
            OutputLogger.Instance.Help("environment set-env-metadata WebApi.Host https://api.staging.example");
            OutputLogger.Instance.Help("environment set-env-metadata WebApi.Host https://api.staging.example /r");
            OutputLogger.Instance.Help("environment clear-env-metadata /r");
        }

        /// <summary>
        /// BaseDirectory usually ends with a separator, so GetDirectoryName yields that directory
        /// itself rather than its parent; for example, C:\app\ gives C:\app.
        /// </summary>
        public EnvironmentCommandHandler()
        {
            this.baseDirectory = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
        }
    }
}
