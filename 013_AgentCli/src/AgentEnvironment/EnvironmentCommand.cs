/*
 * Reads, edits and switches the environment of two JSON config files kept beside the running
 * program. The constructor parses appConfig.json and serviceConfig.json into expando objects, and
 * HandleCommand runs each command word against those in-memory copies. set finds the current
 * environment from the host of Sdp.Address, rewrites matching host suffixes in both files and
 * restarts the processes. set-env-metadata first snapshots both files into ConfigBackup.json, and
 * clear-env-metadata restores that snapshot and deletes it. Each change is saved by overwriting
 * the whole file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using DorlaTor.Core;

namespace AgentEnvironment
{
    public class EnvironmentCommand
    {
        /// <summary>
        /// Folder of the running program without its trailing separator, e.g. a base directory
        /// "C:\app\" gives "C:\app"; the path properties below fall back to the current directory
        /// when it is null.
        /// </summary>
        private readonly string baseFolder;
        private string ConfigBackupFile => Path.Combine(baseFolder ?? ".", "ConfigBackup.json");
        private string ServiceConfigFile => Path.Combine(baseFolder ?? ".", "serviceConfig.json");
        private string AppConfigFile => Path.Combine(baseFolder ?? ".", "appConfig.json");
        private string ServiceExecutableFile => Path.Combine(baseFolder ?? ".", "Zenrora.Service.exe");
        private string PerimeterExecutableFile => Path.Combine(baseFolder ?? ".", "Zenrora.exe");

        /// <summary>
        /// Hold the parsed top-level JSON objects of the two config files; commands read and edit
        /// these copies, and disk changes only when a method serializes them back.
        /// </summary>
        private ExpandoObject AppConfigJson { get; set; }
        private ExpandoObject ServiceConfigJson { get; set; }
        
        /// <summary>
        /// Loading happens here, so a missing or unparsable config file makes construction throw
        /// before any command runs.
        /// </summary>
        public EnvironmentCommand()
        {
            baseFolder = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
            LoadConfigFile();
        }

        private void LoadConfigFile()
        {
            AppConfigJson = JsonConvert.DeserializeObject<ExpandoObject>(File.ReadAllText(AppConfigFile));
            ServiceConfigJson = JsonConvert.DeserializeObject<ExpandoObject>(File.ReadAllText(ServiceConfigFile));
        }

        public void HandleCommand(string command, string[] args)
        {
            // display prints only the detected kind, e.g. Staging or Unknown, and changes nothing.
            if ("display".Equals(command, StringComparison.InvariantCultureIgnoreCase))
            {
                ConsoleHost.ConsoleInterface.Instance.Print($"{GetEnvironment()}");
                return;
            }
            
            if ("set".Equals(command, StringComparison.InvariantCultureIgnoreCase))
            {
                if (!args.Any())
                {
                    ConsoleHost.ConsoleInterface.Instance.Error("invalid environment set arguments");
                    PrintHelp();
                    return;
                }
                var sArg = args[0];
                // Parsing ignores case, so "Production" and "production" both match; a word that
                // names no member of the enum goes to the else branch.
                if (Enum.TryParse<EnvironmentTypes.EnvironmentKind>(sArg, true, out var envArg))
                {
                    var currentEnv = GetEnvironment();
                    // An unknown current environment stops the switch, because CopyConfigFiles
                    // needs the current suffix as the text to replace.
                    if (currentEnv == EnvironmentTypes.EnvironmentKind.Unknown)
                    {
                        ConsoleHost.ConsoleInterface.Instance.Error(AppConfigFile + " File content is not as excepted. Failed to detect the environment");
                        return;
                    }
                    
                    // Choosing the environment already in use skips copying and restarting but
                    // still reports done.
                    if (envArg != currentEnv)
                    {
                        // Only Production, Staging and Integration have a suffix; any other
                        // member, such as Unknown, is rejected here before a file is touched.
                        if (string.IsNullOrEmpty(SanitizeEnvironment(envArg)))
                        {
                            ConsoleHost.ConsoleInterface.Instance.Error("invalid environment set arguments: " + sArg);
                            PrintHelp();
                            return;
                        }
                        // Files are rewritten first; if the restart then fails, the new files stay
                        // and only the error is printed.
                        CopyConfigFiles(SanitizeEnvironment(currentEnv), SanitizeEnvironment(envArg));
                        try
                        {
                            RestartService();
                        }
                        catch (Exception e)
                        {
                            ConsoleHost.ConsoleInterface.Instance.Error($"Failed to restart the service. {e}");
                            return;
                        }
                    }
                    ConsoleHost.ConsoleInterface.Instance.Print("done.");
                    ConsoleHost.ConsoleInterface.Instance.Result("done");
                }
                else
                {
                    ConsoleHost.ConsoleInterface.Instance.Error("invalid environment set arguments: " + sArg);
                    PrintHelp();
                }
            }
            else if ("get-env-metadata".Equals(command, StringComparison.InvariantCultureIgnoreCase))
            {
                // Service config pairs come first; Union drops a pair only when both key and value
                // are equal, so a key with different values in the two files is printed twice.
                foreach (var key in ServiceConfigJson.Union(AppConfigJson))
                {
                    ConsoleHost.ConsoleInterface.Instance.Print(key.Key, key.Value?.ToString() ?? string.Empty);
                }
                
                return;
            }
            else if ("set-env-metadata".Equals(command, StringComparison.InvariantCultureIgnoreCase))
            {
                if (args.Length < 2)
                {
                    ConsoleHost.ConsoleInterface.Instance.Error("invalid set-env-metadata arguments. set-env-metadata <key> <value>");
                    PrintHelp();
                    return;
                }

                var key = args[0];
                var value = args[1];

                // The backup is made only when none exists, so it keeps the values from before the
                // first edit across several set-env-metadata calls.
                CreateIfNotConfigBackupFile();
                // The value is stored as a string in each file that already has the key; a key
                // found in neither file changes nothing, yet done is still printed.
                SetValueToObject(ServiceConfigJson, key, value);
                SetValueToObject(AppConfigJson, key, value);
                WriteConfigJsonFiles();

                // The restart flag counts only as the third argument; with a fourth argument there
                // is no restart.
                if (args.Length == 3 && args[2].Equals("/r", StringComparison.InvariantCultureIgnoreCase))
                {
                    ConsoleHost.ConsoleInterface.Instance.Print("Restarting Service...");
                    RestartService();
                }
                ConsoleHost.ConsoleInterface.Instance.Print("done.");
                ConsoleHost.ConsoleInterface.Instance.Result("done");
            }
            else if ("clear-env-metadata".Equals(command, StringComparison.InvariantCultureIgnoreCase))
            {
                // With no backup file this changes nothing, but the optional restart and the done
                // messages still follow.
                ClearBackupMetaData();
                
                if (args.Length == 1 && args[0].Equals("/r", StringComparison.InvariantCultureIgnoreCase))
                {
                    ConsoleHost.ConsoleInterface.Instance.Print("Restarting Service...");
                    RestartService();
                }
                ConsoleHost.ConsoleInterface.Instance.Print("done.");
                ConsoleHost.ConsoleInterface.Instance.Result("done");
            }
            else
            {
                ConsoleHost.ConsoleInterface.Instance.Error("Invalid environment command: " + command);
                ConsoleHost.ConsoleInterface.Instance.Help($"Please run {DorlaTorProcess.ProductName} help environment");
            }
        }

        /// <summary>
        /// Stops the service, then the PerimeterExecutableFile program, and starts them in the
        /// opposite order; the started processes are not waited on.
        /// </summary>
        private void RestartService()
        {
            ConsoleHost.ConsoleInterface.Instance.Print("Stop Service...");
            ExeCommand(ServiceExecutableFile, "stop -clearProfile");
            ExeCommand(PerimeterExecutableFile, "/exit");

            ConsoleHost.ConsoleInterface.Instance.Print("Start Service...");
            Process.Start(PerimeterExecutableFile);
            var startInfo = new ProcessStartInfo(ServiceExecutableFile, "start")
            {
                RedirectStandardError = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };

            var process = new Process();
            process.StartInfo = startInfo;
            process.Start();
        }
        
        /// <summary>
        /// Runs the given command only if a process of that name is running and waits for it, then
        /// gives each remaining process of that name up to 5000 ms to exit before killing it.
        /// </summary>
        private void ExeCommand(string exe, string arguments)
        {
            // Process names lack the extension, e.g. "C:\app\Tool.exe" is looked up as "Tool".
            var envProcessName = Path.GetFileNameWithoutExtension(exe);
            // Any exception, such as from a missing executable or a process that exits while being
            // killed, is ignored, so RestartService goes on to its next step.
            try
            {
                var envProcess = Process.GetProcessesByName(envProcessName);
                if (envProcess.Length > 0)
                {
                    var process = Process.Start(exe, arguments);
                    process?.WaitForExit();
                }
                envProcess = Process.GetProcessesByName(envProcessName);
                if (envProcess.Length > 0)
                {
                    foreach (var process in envProcess)
                    {
                        if (process.WaitForExit(5000))
                        {
                            continue;
                        }
                        process.Kill();                        
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Maps an environment kind to the host suffix used both to detect it and to rewrite config
        /// values; empty marks a kind that cannot be selected.
        /// </summary>
        private string SanitizeEnvironment(EnvironmentTypes.EnvironmentKind envArg)
        {
            switch (envArg)
            {
                case EnvironmentTypes.EnvironmentKind.Production: return ".com";
                case EnvironmentTypes.EnvironmentKind.Staging: return ".biz";
                case EnvironmentTypes.EnvironmentKind.Integration: return ".in";
                default: return string.Empty;
            }
        }
        
        /// <summary>
        /// Only top-level string values are rewritten; nested objects and arrays are copied
        /// unchanged, even if they hold host names. Each file is overwritten from the copy loaded
        /// at construction.
        /// </summary>
        private void CopyConfigFiles(string sourceEnv, string targetEnv)
        {
            // A new object is built because the loop reads AppConfigJson; only string values are
            // rewritten and all other values are kept as they are.
            var newAppConfigContent = new ExpandoObject();
            foreach (var config in AppConfigJson)
            {
                // Only a suffix that ends the host of a URL or of a bare host name is replaced, so
                // the same text in a file path, a URL path or a mail address stays.
                newAppConfigContent.TryAdd(config.Key, config.Value is string text ? ReplaceEnvSuffix(text, sourceEnv, targetEnv) : config.Value);
            }
            File.WriteAllText(AppConfigFile, JsonConvert.SerializeObject(newAppConfigContent, Formatting.Indented));

            // The same steps run for the service file, reusing the variable for a fresh object.
            newAppConfigContent = new ExpandoObject();
            foreach (var config in ServiceConfigJson)
            {
                newAppConfigContent.TryAdd(config.Key, config.Value is string text ? ReplaceEnvSuffix(text, sourceEnv, targetEnv) : config.Value);
            }
            File.WriteAllText(ServiceConfigFile, JsonConvert.SerializeObject(newAppConfigContent, Formatting.Indented));
            ConsoleHost.ConsoleInterface.Instance.Print("Config files changed successfully");
        }

        /// <summary>
        /// The snapshot is the merged pair sequence of both files, written as a JSON array of Key
        /// and Value objects, the shape ClearBackupMetaData reads back.
        /// </summary>
        private void CreateIfNotConfigBackupFile()
        {
            if (!File.Exists(ConfigBackupFile))
            {
                var mergedJsons = ServiceConfigJson.Union(AppConfigJson);
                File.WriteAllText(ConfigBackupFile, JsonConvert.SerializeObject(mergedJsons, Formatting.Indented));
            }
        }

        private void ClearBackupMetaData()
        {
            if (!File.Exists(ConfigBackupFile))
            {
                return;
            }

            // Each backup pair is applied to both files; since service pairs were saved before app
            // pairs, a key saved twice ends with the app file's old value in both files.
            var backupValues = JsonConvert.DeserializeObject<IEnumerable<KeyValuePair<string, object>>>(File.ReadAllText(ConfigBackupFile));
            if (backupValues == null)
            {
                return;
            }
            foreach (var backupValue in backupValues)
            {
                // Restored values are written back with their JSON types, and only for keys still
                // present in each file.
                SetValueToObject(AppConfigJson, backupValue.Key, backupValue.Value);
                SetValueToObject(ServiceConfigJson, backupValue.Key, backupValue.Value);
            }
            WriteConfigJsonFiles();
            // The backup is deleted only after both files are written, so the next
            // set-env-metadata takes a fresh snapshot.
            File.Delete(ConfigBackupFile);
        }

        /// <summary>
        /// Serializes the in-memory objects as indented JSON, replacing both files whole.
        /// </summary>
        private void WriteConfigJsonFiles()
        {
            File.WriteAllText(AppConfigFile, JsonConvert.SerializeObject(AppConfigJson, Formatting.Indented));
            File.WriteAllText(ServiceConfigFile, JsonConvert.SerializeObject(ServiceConfigJson, Formatting.Indented));
        }

        private EnvironmentTypes.EnvironmentKind GetEnvironment()
        {
            var serviceUri = GetValueFromObject(AppConfigJson, "Sdp.Address") ?? GetValueFromObject(ServiceConfigJson, "Sdp.Address");
            if (string.IsNullOrWhiteSpace(serviceUri))
            {
                return EnvironmentTypes.EnvironmentKind.Unknown;
            }

            // A non-empty value that is not an absolute URI makes this constructor throw a
            // UriFormatException.
            var _uri = new Uri(serviceUri);
            if (_uri.Host.EndsWith(".com", StringComparison.InvariantCultureIgnoreCase))
            {
                return EnvironmentTypes.EnvironmentKind.Production;
            }
            if (_uri.Host.EndsWith(".biz", StringComparison.InvariantCultureIgnoreCase))
            {
                return EnvironmentTypes.EnvironmentKind.Staging;
            }
            if (_uri.Host.EndsWith(".in", StringComparison.InvariantCultureIgnoreCase))
            {
                return EnvironmentTypes.EnvironmentKind.Integration;
            }
            return EnvironmentTypes.EnvironmentKind.Unknown;
        }

        /// <summary>
        /// Returns the value's text, or null when the object is null, the key is missing or its
        /// value is null; the key must match exactly, case included.
        /// </summary>
        private string GetValueFromObject(ExpandoObject config, string key)
        {
            if (config == null)
            {
                return null;
            }
            if (config.Any(c => c.Key == key))
            {
                var result = config.First(c => c.Key == key).Value;
                if (result != null)
                {
                    return result.ToString();
                }
            }
            return null;
        }
        
        /// <summary>
        /// Replaces only existing keys, so these edits never add a key to a config file.
        /// </summary>
        private void SetValueToObject(ExpandoObject config, string key, object value)
        {
            var values = (IDictionary<string, object>) config;
            if (values.ContainsKey(key))
            {
                values[key] = value;
            }
        }
        
        private static string ReplaceEnvSuffix(string text, string source, string target)
        {
            // Anchored at the start: the value is a bare host name or a URL, and only the end of
            // its host (before a port, path, query or fragment) is switched.
            return Regex.Replace(text, @"^((?:[A-Za-z][A-Za-z0-9+.-]*://(?:[^/?#@]*@)?)?[A-Za-z0-9.-]*)" + Regex.Escape(source) + "(?=$|[:/?#])", "${1}" + target);
        }

        /// <summary>
        /// Static, so printing it needs no instance and reads no config file; ComponentRouter calls
        /// it for the environment component.
        /// </summary>
        public static void PrintHelp()
        {
            ConsoleHost.ConsoleInterface.Instance.Help("List of commands for environment:");
            ConsoleHost.ConsoleInterface.Instance.Help(" - display  : prints the current environment");
            ConsoleHost.ConsoleInterface.Instance.Help(" - set    : change the selected environment (production,staging,integration)");
            ConsoleHost.ConsoleInterface.Instance.Help(" - set-env-metadata <key> <value>: set a field inside metadata. Changes will take affect after service restart only.");
            ConsoleHost.ConsoleInterface.Instance.Help(" - set-env-metadata <key> <value> /r: set a field inside metadata, and restart the service");
            ConsoleHost.ConsoleInterface.Instance.Help(" - get-env-metadata    : retrieve current metadata");
            ConsoleHost.ConsoleInterface.Instance.Help(" - clear-env-metadata: revert all metadata changes. Changes will take affect after service restart.");
            ConsoleHost.ConsoleInterface.Instance.Help(" - clear-env-metadata /r: revert all metadata changes, and restart the service.");
            ConsoleHost.ConsoleInterface.Instance.Help("");
            ConsoleHost.ConsoleInterface.Instance.Help("Examples:");
            ConsoleHost.ConsoleInterface.Instance.Help("environment display");
            ConsoleHost.ConsoleInterface.Instance.Help("environment set production");
            ConsoleHost.ConsoleInterface.Instance.Help("environment set-env-metadata WebApi.Host https://api.staging.example");
            ConsoleHost.ConsoleInterface.Instance.Help("environment set-env-metadata WebApi.Host https://api.staging.example /r");
            ConsoleHost.ConsoleInterface.Instance.Help("environment get-env-metadata");
            ConsoleHost.ConsoleInterface.Instance.Help("environment clear-env-metadata /r");
        }
    }
}
