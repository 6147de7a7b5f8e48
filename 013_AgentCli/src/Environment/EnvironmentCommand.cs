/*
 * Implements the environment command group of a command-line tool. It loads two JSON config files
 * from the program's folder into dynamic dictionaries, reports or switches the environment
 * inferred from the host suffix of "Sdp.Address", edits or restores single metadata keys, and
 * stops or restarts the tray and service processes. RunCommand dispatches on the command word, and
 * most messages go both to the NLog logger and to the shared CommandOutput instance. The
 * constructor fills both dictionaries once, and edits are written back to disk. A one-time backup
 * taken before the first metadata change lets clear-env-metadata undo it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Presentation;
using DorlaTor.Core;

namespace Environment;

public class EnvironmentCommand
{
    /// <summary>
    /// Folder that holds the config files and executables. Every path property below combines it
    /// with a fixed file name and falls back to "." if it is null.
    /// </summary>
    private readonly string _workingFolderPath;
    
    /// <summary>
    /// Metadata saved in appConfig.json
    /// </summary>
    private ExpandoObject _dynamicMetadata;
    
    /// <summary>
    /// Metadata saved in serviceConfig.json
    /// </summary>
    private ExpandoObject _appDynamicMetadata;
    private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// File path of backup file I use in order to backup initial environment metadata. It will help for clear-env-metadata and set-env-metadata /r commands.
    /// </summary>
    private string? BackupFile => Path.Combine(_workingFolderPath ?? ".", "ConfigBackup.json");
    /// <summary>
    /// The two config files: the service file feeds _appDynamicMetadata and the app file feeds
    /// _dynamicMetadata, and ExportConfigFiles and ChangeConfigFilesToRequestedEnvironment write
    /// them back.
    /// </summary>
    private string? CommunicationServiceFile => Path.Combine(_workingFolderPath ?? ".", "serviceConfig.json");
    private string? CliAppServiceFile => Path.Combine(_workingFolderPath ?? ".", "appConfig.json");
    
    /// <summary>
    /// File path of communication service executable file.
    /// </summary>
    private string? CommunicationServiceExeFile => Path.Combine(_workingFolderPath ?? ".", "Zenrora.Service.exe");
    
    /// <summary>
    /// File path of tray icon executable file.
    /// </summary>
    private string? TrayIconExeFile => Path.Combine(_workingFolderPath ?? ".", "Zenrora.exe");

    public EnvironmentCommand()
    {
        // BaseDirectory normally ends with a separator, so GetDirectoryName strips only that
        // separator and keeps the program's own folder, e.g. "C:\app\" gives "C:\app", not its
        // parent.
        _workingFolderPath = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
        // Both config files must exist and hold JSON objects. File.ReadAllText throws if either
        // file is missing, so construction fails before any command runs.
        ReadConfigs();
    }

    /// <summary>
    /// Reads config files and save the metadata
    /// </summary>
    private void ReadConfigs()
    {
        // Later lookups such as "Sdp.Address" match a top-level key with that exact name, since
        // the dictionaries are not searched by dotted path.
        _dynamicMetadata = JsonConvert.DeserializeObject<ExpandoObject>(File.ReadAllText(CliAppServiceFile));
        _appDynamicMetadata = JsonConvert.DeserializeObject<ExpandoObject>(File.ReadAllText(CommunicationServiceFile));
    }

    /// <summary>
    /// Call environment command
    /// </summary>
    /// <param name="command">=> display, set, get-env-metadata, set-env-metadata, clear-env-metadata, stop, restart</param>
    /// <param name="args">Additional arguments: environment name (prod, dev).</param>
    public void RunCommand(string command, string[] args)
    {
        // Command words are matched case-insensitively, and an unmatched word falls through to the
        // error branch at the end.
        if ("display".Equals(command, StringComparison.InvariantCultureIgnoreCase))
        {
            var env = GetEnvCurrentEnvironment().ToString();
            logger.Info(env);
            CommandOutput.GetInstance().WriteLine(env);
        }
        
        else if ("set".Equals(command, StringComparison.InvariantCultureIgnoreCase))
        {
            // "set" needs the target environment name as its first argument; extra arguments are
            // ignored.
            if (!args.Any())
            {
                logger.Error("Invalid environment set arguments");
                CommandOutput.GetInstance().WriteError("invalid environment set arguments");
                EnvironmentCommand.PrintUsage();
                return;
            }

            string requestedEnv = args[0];
            // Parsing ignores case, so "PRODUCTION" works. Like any Enum.TryParse, it also accepts
            // a numeric string, which is then cast to the enum.
            if (Enum.TryParse(typeof(EnvironmentModels.EnvironmentKind), requestedEnv, true, out var requestedEnvParsed))
            {
                var currentEnv = GetEnvCurrentEnvironment();
                // Switching rewrites the current suffix, so the current environment must be
                // recognised first; otherwise no file is changed.
                if (currentEnv == EnvironmentModels.EnvironmentKind.Unknown)
                {
                    logger.Error(CliAppServiceFile + " File content is not as excepted. Failed to detect the environment");
                    CommandOutput.GetInstance().WriteError(CliAppServiceFile + " File content is not as excepted. Failed to detect the environment");
                    return;
                }

                // Asking for the environment already in use skips the rewrite and restart and goes
                // straight to "done".
                if (requestedEnvParsed != null && (EnvironmentModels.EnvironmentKind) requestedEnvParsed != currentEnv)
                {
                    string currentEnvCode = GetEnvCode(currentEnv);
                    string requestedEnvCode = GetEnvCode((EnvironmentModels.EnvironmentKind)requestedEnvParsed);
                    // An enum value with no suffix, such as Unknown, maps to an empty code and is
                    // rejected here before any file is touched.
                    if (string.IsNullOrEmpty(requestedEnvCode))
                    {
                        logger.Error("Invalid environment set arguments: " + requestedEnv);
                        CommandOutput.GetInstance().WriteError("invalid environment set arguments: " + requestedEnv);
                        EnvironmentCommand.PrintUsage();
                        return;
                    }
                    // The config files are rewritten before the restart so the restarted processes
                    // read the new addresses. A restart failure is reported, but the rewritten
                    // files stay.
                    ChangeConfigFilesToRequestedEnvironment(currentEnvCode, requestedEnvCode);
                    try
                    {
                        RestartService();
                    }
                    catch (Exception ex)
                    {
                        logger.Error($"Failed to restart the service. {ex}");
                        CommandOutput.GetInstance().WriteError($"Failed to restart the service. {ex}");
                        return;
                    }
                }

                CommandOutput.GetInstance().WriteLine("done.");
                CommandOutput.GetInstance().Result("done");
            }
            else
            {
                logger.Error("Invalid environment set arguments: " + requestedEnv);
                CommandOutput.GetInstance().WriteError("invalid environment set arguments: " + requestedEnv);
                EnvironmentCommand.PrintUsage();
                return;
            }
        }
        
        else if ("get-env-metadata".Equals(command, StringComparison.InvariantCultureIgnoreCase))
        {
            // Union compares whole key/value pairs. A key present in both files with the same
            // value is listed once, while a key whose values differ is listed twice; service-file
            // entries come first.
            var merged = _appDynamicMetadata.Union(_dynamicMetadata);
            foreach (var pair in merged)
            {
                logger.Info(pair.Key, pair.Value?.ToString());
                CommandOutput.GetInstance().WriteLineField(pair.Key, pair.Value?.ToString());
            }
        }

        else if ("set-env-metadata".Equals(command, StringComparison.InvariantCultureIgnoreCase))
        {
            // A missing key or value shows usage; the third argument is optional.
            if (args.Length < 2)
            {
                logger.Error("invalid set-env-metadata arguments. set-env-metadata <key> <value>");
                CommandOutput.GetInstance().WriteError("invalid set-env-metadata arguments. set-env-metadata <key> <value>");
                EnvironmentCommand.PrintUsage();
                return;
            }

            var key = args[0];
            var value = args[1];
            // The backup is taken before any change, so it holds the values from before the first
            // edit.
            CreateBackup();
            // The same key is set in both files, and a file that lacks the key is left as it is.
            // The new value is stored as a string, so a numeric or boolean setting becomes quoted
            // text.
            SetMetadataValue(_appDynamicMetadata, key, value); 
            SetMetadataValue(_dynamicMetadata, key, value); 
            ExportConfigFiles();
            // The restart flag counts only as exactly the third argument; with four or more
            // arguments it is ignored. Without it, the new values take effect after the next
            // restart.
            if (args.Length == 3 && args[2].Equals("/r", StringComparison.InvariantCultureIgnoreCase))
            {
                logger.Info("Restarting Service...");
                CommandOutput.GetInstance().WriteLine("Restarting Service...");
                RestartService();
            }
            CommandOutput.GetInstance().WriteLine("done.");
            CommandOutput.GetInstance().Result("done");
        }
        
        else if ("clear-env-metadata".Equals(command, StringComparison.InvariantCultureIgnoreCase))
        {
            // If no backup exists, nothing is written, yet "done" is still reported.
            this.RestoreBackup();
            if (args.Length == 1 && args[0].Equals("/r", StringComparison.InvariantCultureIgnoreCase))
            {
                logger.Info("Restarting Service...");
                CommandOutput.GetInstance().WriteLine("Restarting Service...");
                RestartService();
            }
            CommandOutput.GetInstance().WriteLine("done.");
            CommandOutput.GetInstance().Result("done");
        }
        else if ("stop".Equals(command, StringComparison.InvariantCultureIgnoreCase))
        {
            logger.Info("Stopping service...");
            CommandOutput.GetInstance().WriteLine("Stop Service...");
            // "stop" only halts the service. Unlike restart, it starts nothing afterwards and
            // leaves the tray process running.
            KillProcessIfExist(CommunicationServiceExeFile, "stop -clearProfile");
            logger.Info("Service stopped...");
            CommandOutput.GetInstance().WriteLine("Stopping service done.");
            CommandOutput.GetInstance().Result("Stopping service done");
        }
        else if ("restart".Equals(command, StringComparison.InvariantCultureIgnoreCase))
        {
            logger.Info("Restarting Service...");
            CommandOutput.GetInstance().WriteLine("Restarting Service...");
            // Passing true limits the restart to the service and leaves the tray process as it is.
            RestartService(true);
            CommandOutput.GetInstance().WriteLine("Restarting service done.");
            CommandOutput.GetInstance().Result("Restarting service done.");
        }
        else
        {
            logger.Error("Invalid environment command: " + command);
            CommandOutput.GetInstance().WriteError("Invalid environment command: " + command);
            CommandOutput.GetInstance().Help("Please run " + DorlaTorProcess.ProductName + " help environment");
        }
    }

    /// <summary>
    /// Restart DorlaTorProduct tray process and communication service.
    /// </summary>
    private void RestartService(bool onlyService = false)
    {
        // Stops the service and, unless onlyService is set, the tray process, then starts them
        // again in the order tray first, service second.
        CommandOutput.GetInstance().WriteLine("Stop Service...");
        // The service is asked to stop through its own executable with stop arguments, and
        // KillProcessIfExist forces it down if that does not finish.
        KillProcessIfExist(CommunicationServiceExeFile, "stop -clearProfile");    
        
        if (!onlyService)
        {
            KillProcessIfExist(TrayIconExeFile, "/exit");
        }
        
        CommandOutput.GetInstance().WriteLine("Start Service...");
        if (!onlyService)
            Process.Start(TrayIconExeFile);
        
        // The process object is local and never waited on, so this returns as soon as the service
        // has been launched.
        var leagFixCommProc = new Process
        {
            StartInfo = new ProcessStartInfo(CommunicationServiceExeFile)
            {
                RedirectStandardError = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            }
        };
        leagFixCommProc.Start();
    }

    /// <summary>
    /// Kill process if exist
    /// </summary>
    private void KillProcessIfExist(string path, string arguments)
    {
        // Processes are found by file name without extension, e.g. "C:\app\Tool.exe" gives "Tool".
        // Any running process with that name matches, whatever folder it came from.
        string procName = Path.GetFileNameWithoutExtension(path);
        // Any exception while stopping is swallowed, so callers go on to their start step
        // regardless.
        try
        {
            // If one is running, the executable is launched again with the given stop arguments
            // and waited on, so the running copy can shut itself down.
            if (Process.GetProcessesByName(procName).Length != 0)
                Process.Start(path, arguments)?.WaitForExit();

            // Each process still alive after that request gets up to five more seconds before it
            // is killed.
            if (Process.GetProcessesByName(procName).Length != 0)
            {
                foreach (var daemon in Process.GetProcessesByName(procName))
                {
                    if (!daemon.WaitForExit(5000))
                        daemon.Kill();
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Impacts the configuration files. Move from source environment to target environment in order to able call to the new environment.
    /// </summary>
    private void ChangeConfigFilesToRequestedEnvironment(string sourceEnvironment, string target)
    {
        // Each top-level value passes through ReplaceEnvSuffix into a fresh object, keeping key
        // order. TryAdd meets no duplicates here, since the keys come from one dictionary.
        dynamic newCliAppConfig = new ExpandoObject();

        foreach (var pair in _dynamicMetadata)
            ((IDictionary<string, object>)newCliAppConfig).TryAdd(pair.Key, ReplaceEnvSuffix(pair.Value, sourceEnvironment, target));

        // Write the updated JSON back to the appconfig.json
        File.WriteAllText(CliAppServiceFile,
            JsonConvert.SerializeObject(newCliAppConfig, Formatting.Indented));

        // Only the files change; _dynamicMetadata and _appDynamicMetadata keep the values read at
        // startup.
        dynamic newAppConfig = new ExpandoObject();

        foreach (var pair in _appDynamicMetadata)
            ((IDictionary<string, object>)newAppConfig).TryAdd(pair.Key, ReplaceEnvSuffix(pair.Value, sourceEnvironment, target));
        
        File.WriteAllText(CommunicationServiceFile, JsonConvert.SerializeObject(newAppConfig, Formatting.Indented));
        CommandOutput.GetInstance().WriteLine("Config files changed successfully");
    }
    
    private void CreateBackup()
    {
        // Only the first call writes, so later set-env-metadata calls do not overwrite the
        // original values before a clear.
        if (!File.Exists(BackupFile))
        {
            var merged = _appDynamicMetadata.Union(_dynamicMetadata);
            // Serializing the union gives a JSON array of Key/Value objects rather than one
            // object, which is the shape RestoreBackup reads back.
            File.WriteAllText(BackupFile, JsonConvert.SerializeObject(merged, Formatting.Indented));
        }
    }

    private void RestoreBackup()
    {
        // Check if the file exists
        if (File.Exists(BackupFile))
        {
            // Reads back the array written by CreateBackup; values are written back with their
            // JSON types.
            var outputCollection = JsonConvert.DeserializeObject<IEnumerable<KeyValuePair<string, object>>>(File.ReadAllText(BackupFile));
            if (outputCollection != null)
            {
                // Each backed-up pair is written into both dictionaries. SetMetadataValue skips
                // keys a file lacks, so a key taken from one file is not added to the other.
                foreach (var pair in outputCollection)
                {
                    SetMetadataValue(_dynamicMetadata, pair.Key, pair.Value);
                    SetMetadataValue(_appDynamicMetadata, pair.Key, pair.Value);
                }
                ExportConfigFiles();
                // Deleting the backup after the files are written lets the next set-env-metadata
                // take a fresh snapshot.
                File.Delete(BackupFile);
            }
        }
    }

    private void ExportConfigFiles()
    {
        // Each file is replaced whole with the current dictionary contents.
        File.WriteAllText(CliAppServiceFile, JsonConvert.SerializeObject(_dynamicMetadata, Formatting.Indented));
        File.WriteAllText(CommunicationServiceFile, JsonConvert.SerializeObject(_appDynamicMetadata, Formatting.Indented));
    }

    private EnvironmentModels.EnvironmentKind GetEnvCurrentEnvironment()
    {
        // The app config is checked first; the service config is used only if the key is absent or
        // null there.
        string sdpAddress = GetApplyMetadataValue(_dynamicMetadata, "Sdp.Address") ??
                            GetApplyMetadataValue(_appDynamicMetadata, "Sdp.Address");
        if (string.IsNullOrWhiteSpace(sdpAddress))
            return EnvironmentModels.EnvironmentKind.Unknown;
        Uri uriAddress = new Uri(sdpAddress);
        if (uriAddress.Host.EndsWith(".com", StringComparison.InvariantCultureIgnoreCase))
            return EnvironmentModels.EnvironmentKind.Production;
        if (uriAddress.Host.EndsWith(".biz", StringComparison.InvariantCultureIgnoreCase))
            return EnvironmentModels.EnvironmentKind.Staging;
        if (uriAddress.Host.EndsWith(".in", StringComparison.InvariantCultureIgnoreCase))
            return EnvironmentModels.EnvironmentKind.Integration;
        return EnvironmentModels.EnvironmentKind.Unknown;
    }

    private string GetEnvCode(EnvironmentModels.EnvironmentKind env)
    {
        // These codes are the same suffixes that GetEnvCurrentEnvironment detects, and they are
        // used as the source and target text of the suffix rewrite.
        switch (env)
        {
            case EnvironmentModels.EnvironmentKind.Production:
                return ".com";
            case EnvironmentModels.EnvironmentKind.Staging:
                return ".biz";
            case EnvironmentModels.EnvironmentKind.Integration:
                return ".in";
            default:
                return String.Empty;
        }
    }
    
    private string? GetApplyMetadataValue(ExpandoObject metadata, string key)
    {
        // Null metadata, a missing key or a null value gives null. Otherwise the first matching
        // key's value is returned through ToString.
        if (metadata != null &&
            ((IEnumerable<KeyValuePair<string, object>>)metadata).Any(p =>
                p.Key == key))
        {
            var keyValuePair =
                ((IEnumerable<KeyValuePair<string, object>>)metadata).First(p =>
                    p.Key == key);

            var value = keyValuePair.Value;
            if (value != null)
                return value.ToString();

        }

        return null;
    }

    private void SetMetadataValue(ExpandoObject metadata, string key, object? value)
    {
        // Only keys already present are updated; an unknown key is dropped without error rather
        // than added.
        if (((IDictionary<string, object>)(metadata)).ContainsKey(key))
            ((IDictionary<string, object>)(metadata))[key] = value;
    }

    private static object? ReplaceEnvSuffix(object? value, string source, string target)
    {
        // Non-string values, including numbers, booleans and nested objects, are returned
        // unchanged.
        if (value is not string text)
            return value;
        // Anchored at the start: the value is a bare host name or a URL, and only the end of its
        // host (before a port, path, query or fragment) is switched, so the same text in a file
        // path, a URL path or a mail address stays.
        return Regex.Replace(text, @"^((?:[A-Za-z][A-Za-z0-9+.-]*://(?:[^/?#@]*@)?)?[A-Za-z0-9.-]*)" + Regex.Escape(source) + "(?=$|[:/?#])", "${1}" + target.Replace("$", "$$"));
    }

    /// <summary>
    /// Shown by RunCommand after argument errors, as well as for help.
    /// </summary>
    public static void PrintUsage()
    {
        CommandOutput.GetInstance().Help($"List of commands for environment:");
        CommandOutput.GetInstance().Help(" - display  : prints the current environment");
        CommandOutput.GetInstance().Help(" - set    : change the selected environment (production,staging,integration)");
        CommandOutput.GetInstance().Help(" - set-env-metadata <key> <value>: set a field inside metadata. Changes will take affect after service restart only.");
        CommandOutput.GetInstance().Help(" - set-env-metadata <key> <value> /r: set a field inside metadata, and restart the service");
        CommandOutput.GetInstance().Help(" - get-env-metadata    : retrieve current metadata");
        CommandOutput.GetInstance().Help(" - clear-env-metadata: revert all metadata changes. Changes will take affect after service restart.");
        CommandOutput.GetInstance().Help(" - clear-env-metadata /r: revert all metadata changes, and restart the service.");
        CommandOutput.GetInstance().Help();
        CommandOutput.GetInstance().Help($"Examples:");
        CommandOutput.GetInstance().Help("environment display");
        CommandOutput.GetInstance().Help("environment set production");
        CommandOutput.GetInstance().Help("environment set-env-metadata WebApi.Host https://api.vpn-staging.example");
        CommandOutput.GetInstance().Help("environment set-env-metadata WebApi.Host https://api.vpn-staging.example /r");
        CommandOutput.GetInstance().Help("environment get-env-metadata");
        CommandOutput.GetInstance().Help("environment clear-env-metadata /r");
    }
}
