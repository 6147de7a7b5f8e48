/*
 * Derives the names, paths and registry locations that the program's processes share from two
 * inputs: the running executable's path, and a product name taken from an environment override or
 * from that path. Sibling executable paths are formed by swapping the current role suffix for the
 * target's, so any process can find the others in its own folder. Per-user, service-profile and
 * machine-wide data folders are built on the product name. A few values are read from or written
 * to the product key through RegistryManager. Most members are recomputed on each access; only the
 * static read-only fields and ProductId are fixed once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using DorlaTor.Core.Misc;

namespace DorlaTor.Core
{
    public class DorlaTorProcess
    {
        /// <summary>
        /// Registry path relative to the local machine hive that RegistryManager opens. It follows
        /// ProductName, so an environment override moves every registry read and write to another
        /// key.
        /// </summary>
        public static string AppKeyName => @"SOFTWARE\" + ProductName;
        /// <summary>
        /// Name of the value under AppKeyName that holds the installation folder;
        /// GetInstallationDirectory reads it.
        /// </summary>
        private static string InstallationDirectoryKeyName => "inst_dir";
        /// <summary>
        /// Evaluated on each access. An environment override wins; otherwise the first command-line
        /// argument is used with its role suffixes removed; the fallback name is used only when
        /// there are no arguments.
        /// </summary>
        public static string ProductName
        {
            get
            {
                // A non-empty value replaces the derived name for everything built on ProductName,
                // including pipe names, registry keys and data folders.
                string productNameOverride = Environment.GetEnvironmentVariable("Zenrora_ProductName");
                if (!string.IsNullOrEmpty(productNameOverride))
                {
                    return productNameOverride;
                }

                // The first command-line argument is the program path; GetFileNameWithoutExtension
                // below drops its folder and extension.
                string firstArgument = Environment.GetCommandLineArgs().FirstOrDefault();
                if (firstArgument == null)
                    return "Zenrora";

                // For example, "C:\P\Foo.Updater.exe" gives "Foo.Updater" here, and "Foo" after
                // the replacements below.
                string processBaseName = Path.GetFileNameWithoutExtension(firstArgument);
                // Strips the role suffix from the process name, so "Zenrora.Service" and
                // "Zenrora.Cli" both give "Zenrora". A UI executable has no suffix and is returned
                // unchanged.
                string productName = processBaseName
                    .Replace(".Service", string.Empty)
                    .Replace(".Cli", string.Empty)
                    .Replace(".WgHost", string.Empty)
                    .Replace(".VpnHost", string.Empty)
                    .Replace(".HelperService", string.Empty)
                    .Replace(".Updater", string.Empty)
                    .Replace(".DumpCreator", string.Empty)
                    .Replace(".LogsUploader", string.Empty);
                return productName;
            }
        }
        /// <summary>
        /// Reads the product attribute stamped into the entry assembly. Falls back to ProductName
        /// when there is no entry assembly or the attribute is absent or empty.
        /// </summary>
        public static string BuiltProductName => GetBuiltProductName(Assembly.GetEntryAssembly());
        /// <summary>
        /// Reads the "InstallFolderName" metadata entry of the entry assembly, with a fixed
        /// fallback when it is missing.
        /// </summary>
        public static string BuiltInstallFolderName => GetBuiltInstallFolderName(Assembly.GetEntryAssembly());
        /// <summary>
        /// Computed once, on first use. It keeps only the upper-case letters and digits, so
        /// "Zenrora" becomes "B".
        /// </summary>
        public static string ProductId { get; } = string.Concat(ProductName.Where(c => char.IsUpper(c) || char.IsNumber(c)));
        /// <summary>
        /// Captured once when the type initializes. It is true when the host file name contains the
        /// test runner's name in any letter case; ExePath then returns a fixed fake path instead of
        /// the real one.
        /// </summary>
        private static readonly bool _isResharperTestRunner = Path.GetFileName(Environment.GetCommandLineArgs().First()).Contains("Resharper", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Fixed from the working directory at type initialization, so later changes of
        /// Environment.CurrentDirectory do not move it.
        /// </summary>
        private static readonly string _resharperTestRunnerFakePath = Path.Combine(Environment.CurrentDirectory, "FakeHostExe.exe");
        public static string ProductNameForUser => "Check Point SASE";
        public static string CollectedLogsFolderName => "Harmony SASE Logs";
        /// <summary>
        /// Pipe names follow ProductName. Both ends must therefore resolve the same product name
        /// (same override or same executable base name) to connect.
        /// </summary>
        public static string MainPipeName => ProductName + "_main_pipe";
        public static string VpnHostPipeName => ProductName + "_vpnhost_pipe";

        public static string WireGuardAdapterName => "CheckPoint SASE VPN";
        public static Guid WireGuardAdapterGuid { get; } = new Guid("30EC9E5E-7685-403D-A4B9-B580846D3EFA");

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Names a machine-wide named mutex; the Global prefix puts it in the global namespace. It
        /// comes from the service executable's base name, for example "Foo.Service_Stopping".
        /// </summary>
        public static string ServiceStoppingMutexName => @"Global\" + Path.GetFileNameWithoutExtension(ServiceExePath) + "_Stopping";

        public static string ExeName => Path.GetFileNameWithoutExtension(ExePath);

        public static string ExePath
        {
            // When running as ReSharper test runner...
            get
            {
                // Checked first, so under the test runner every sibling path and service name is
                // derived from the fake path in the working directory.
                if (_isResharperTestRunner)
                {
                    return _resharperTestRunnerFakePath;
                }

                // For example, "C:\P\Foo.Service.dll" becomes "C:\P\Foo.Service.exe", and the
                // sibling getters can then match the ".exe" suffixes.
                return Environment.GetCommandLineArgs().First().Replace(".dll", ".exe");
            }
        }
        /// <summary>
        /// GetAbsolutePath returns its input unchanged only when this is null.
        /// </summary>
        public static string ExeDir => Path.GetDirectoryName(ExePath);
        /// <summary>
        /// Each sibling path is built by swapping the running program's suffix for the target's.
        /// For example, "C:\P\Zenrora.Cli.exe" becomes "C:\P\Zenrora.exe".
        /// </summary>
        public static string UiExePath
        {
            // Every role suffix ends in ".exe", and none of the tested ones ends another, so the
            // plain ".exe" of the UI is handled last, as the fallback.
            get
            {
                if (ExePath.EndsWith(ServiceSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath.Replace(ServiceSuffixWithExtension, UiSuffixWithExtension, StringComparison.OrdinalIgnoreCase);
                }
                if (ExePath.EndsWith(CliSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath.Replace(CliSuffixWithExtension, UiSuffixWithExtension, StringComparison.OrdinalIgnoreCase);
                }
                if (ExePath.EndsWith(HelperServiceSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath.Replace(HelperServiceSuffixWithExtension, UiSuffixWithExtension, StringComparison.OrdinalIgnoreCase);
                }
                if (ExePath.EndsWith(UpdaterSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath.Replace(UpdaterSuffixWithExtension, UiSuffixWithExtension, StringComparison.OrdinalIgnoreCase);
                }

                // Reached for the UI itself and for roles with no branch above (VPN host, WG host,
                // dump creator); each gets the current path unchanged.
                return ExePath;
            }
        }
        public static string ServiceExePath
        {
            // Resolves to itself when running as the service; other roles swap their suffix for
            // ".Service.exe".
            get
            {
                if (ExePath.EndsWith(ServiceSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath;
                }
                if (ExePath.EndsWith(CliSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath.Replace(CliSuffixWithExtension, ServiceSuffixWithExtension, StringComparison.OrdinalIgnoreCase);
                }
                if (ExePath.EndsWith(HelperServiceSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath.Replace(HelperServiceSuffixWithExtension, ServiceSuffixWithExtension, StringComparison.OrdinalIgnoreCase);
                }
                if (ExePath.EndsWith(UpdaterSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath.Replace(UpdaterSuffixWithExtension, ServiceSuffixWithExtension, StringComparison.OrdinalIgnoreCase);
                }

                // This is the fallback for the UI. Replacing ".exe" turns "Zenrora.exe" into
                // "Zenrora.Service.exe".
                return ExePath.Replace(UiSuffixWithExtension, ServiceSuffixWithExtension);
            }

        }

        public static string VpnHostExePath
        {
            get
            {
                // Besides the CLI, helper service and updater, this getter also maps from the main
                // service path.
                if (ExePath.EndsWith(VpnHostSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath;
                }
                if (ExePath.EndsWith(CliSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath.Replace(CliSuffixWithExtension, VpnHostSuffixWithExtension, StringComparison.OrdinalIgnoreCase);
                }
                if (ExePath.EndsWith(HelperServiceSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath.Replace(HelperServiceSuffixWithExtension, VpnHostSuffixWithExtension, StringComparison.OrdinalIgnoreCase);
                }
                if (ExePath.EndsWith(ServiceSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath.Replace(ServiceSuffixWithExtension, VpnHostSuffixWithExtension, StringComparison.OrdinalIgnoreCase);
                }
                if (ExePath.EndsWith(UpdaterSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath.Replace(UpdaterSuffixWithExtension, VpnHostSuffixWithExtension, StringComparison.OrdinalIgnoreCase);
                }

                // UI fallback: "C:\P\Foo.exe" becomes "C:\P\Foo.VpnHost.exe". This replacement
                // ignores letter case, so "FOO.EXE" is matched too.
                return ExePath.Replace(UiSuffixWithExtension, VpnHostSuffixWithExtension, StringComparison.OrdinalIgnoreCase);
            }
        }

        public static string UpdaterExePath
        {
            get
            {
                // Resolves to itself when the updater is the running process.
                if (ExePath.EndsWith(UpdaterSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath;
                }
                if (ExePath.EndsWith(CliSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath.Replace(CliSuffixWithExtension, UpdaterSuffixWithExtension, StringComparison.OrdinalIgnoreCase);
                }
                if (ExePath.EndsWith(HelperServiceSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath.Replace(HelperServiceSuffixWithExtension, UpdaterSuffixWithExtension, StringComparison.OrdinalIgnoreCase);
                }
                if (ExePath.EndsWith(ServiceSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath.Replace(ServiceSuffixWithExtension, UpdaterSuffixWithExtension, StringComparison.OrdinalIgnoreCase);
                }

                // UI fallback: an ordinal, case-sensitive replacement of ".exe", so "Foo.exe"
                // gives "Foo.Updater.exe".
                return ExePath.Replace(UiSuffixWithExtension, UpdaterSuffixWithExtension);
            }
        }

        public static string HelperServiceExePath
        {
            get
            {
                // Resolves to itself when the helper service is running.
                if (ExePath.EndsWith(HelperServiceSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath;
                }
                if (ExePath.EndsWith(CliSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath.Replace(CliSuffixWithExtension, HelperServiceSuffixWithExtension, StringComparison.OrdinalIgnoreCase);
                }
                if (ExePath.EndsWith(ServiceSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath.Replace(ServiceSuffixWithExtension, HelperServiceSuffixWithExtension, StringComparison.OrdinalIgnoreCase);
                }
                if (ExePath.EndsWith(UpdaterSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath.Replace(UpdaterSuffixWithExtension, HelperServiceSuffixWithExtension, StringComparison.OrdinalIgnoreCase);
                }

                // UI fallback, case-sensitive as in UpdaterExePath: "Foo.exe" gives
                // "Foo.HelperService.exe".
                return ExePath.Replace(UiSuffixWithExtension, HelperServiceSuffixWithExtension);
            }
        }

        public static string DumpCreatorExePath
        {
            get
            {
                // The target's own suffix is tested first, so the dump creator resolves to itself.
                if (ExePath.EndsWith(DumpCreatorSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath;
                }

                if (ExePath.EndsWith(ServiceSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath.Replace(ServiceSuffixWithExtension, DumpCreatorSuffixWithExtension, StringComparison.OrdinalIgnoreCase);
                }

                if (ExePath.EndsWith(CliSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath.Replace(CliSuffixWithExtension, DumpCreatorSuffixWithExtension, StringComparison.OrdinalIgnoreCase);
                }

                if (ExePath.EndsWith(HelperServiceSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath.Replace(HelperServiceSuffixWithExtension, DumpCreatorSuffixWithExtension, StringComparison.OrdinalIgnoreCase);
                }

                if (ExePath.EndsWith(UpdaterSuffixWithExtension, StringComparison.OrdinalIgnoreCase))
                {
                    return ExePath.Replace(UpdaterSuffixWithExtension, DumpCreatorSuffixWithExtension, StringComparison.OrdinalIgnoreCase);
                }

                // UI fallback: "Foo.exe" gives "Foo.DumpCreator.exe".
                return ExePath.Replace(UiSuffixWithExtension, DumpCreatorSuffixWithExtension);
            }
        }

        /// <summary>
        /// Removes each ".exe" from the file name (case-sensitive). "Foo.HelperService.exe" gives
        /// "Foo.HelperService", the same form the other service names get from
        /// GetFileNameWithoutExtension.
        /// </summary>
        public static string HelperServiceName => Path.GetFileName(HelperServiceExePath).Replace(@".exe", String.Empty);
        public static string VpnHostServiceName => Path.GetFileNameWithoutExtension(VpnHostExePath);
        /// <summary>
        /// Service names equal the executable base names, for example "Foo.Service".
        /// </summary>
        public static string MainServiceName => Path.GetFileNameWithoutExtension(ServiceExePath);
        public static string CphsmonServiceName => "cphsmon";
        public static string TapServiceName => "tap0901";
        public static string WireGuardServiceName => "WireGuard";
        public static string NetfilterServiceName => "Zenroranetfilter2";
        /// <summary>
        /// The driver file name is the service name plus ".sys".
        /// </summary>
        public static string NetfilterDriverFileName => NetfilterServiceName + ".sys";

        public static string HelperServiceSuffixWithExtension => ".HelperService.exe";
        public static string CliSuffixWithExtension => ".Cli.exe";
        public static string ServiceSuffixWithExtension => ".Service.exe";
        public static string WgHostSuffixWithExtension => ".WgHost.exe";
        public static string VpnHostSuffixWithExtension => ".VpnHost.exe";
        public static string UpdaterSuffixWithExtension => ".Updater.exe";
        public static string DumpCreatorSuffixWithExtension => ".DumpCreator.exe";
        /// <summary>
        /// Being just ".exe", this suffix also ends every other role's file name; that is why the
        /// sibling getters test it last.
        /// </summary>
        public static string UiSuffixWithExtension => ".exe";
        public static string UiExeName => Path.GetFileNameWithoutExtension(UiExePath);

        /// <summary>
        /// Looks up running processes by each candidate name from GetUpdaterProcessNames and stops
        /// at the first name that has any; lookup by name uses the name without its extension.
        /// </summary>
        public static bool IsUpdaterRunning()
        {
            // True if an updater under either the current product name or the default "Zenrora"
            // name is running.
            return GetUpdaterProcessNames().Any(name => System.Diagnostics.Process.GetProcessesByName(name).Any());
        }

        /// <summary>
        /// Resolves a path relative to the executable's folder. When ExeDir is null the relative
        /// path is returned as is, so the result then depends on the working directory.
        /// </summary>
        public static string GetAbsolutePath(string relativePath)
        {
            if (ExeDir != null)
            {
                return Path.Combine(ExeDir, relativePath);
            }
            else
            {
                return relativePath;
            }
        }

        public static string OpenVpnExeSubPath => @"bin\openvpn.exe";

        public static string ProductInstallerExePath => GetAbsolutePath("ProductInstaller.exe");
        public static string OpenVpnExePath => GetAbsolutePath(OpenVpnExeSubPath);

        /// <summary>
        /// Returns null and logs when the product key is missing (RegistryManager throws) or the
        /// value is not a string. A missing value under an existing key also gives null, but
        /// without logging.
        /// </summary>
        public static string GetInstallationDirectory()
        {
            try
            {
                return (string)RegistryManager.GetValue(AppKeyName, InstallationDirectoryKeyName);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to get installation folder");
                return null;
            }
        }

        public static string GetInstallationDrive()
        {
            // A null directory from a failed lookup gives a null root here, so the failure passes
            // through as null.
            return Path.GetPathRoot(GetInstallationDirectory());
        }

        // Gets the current user's AppData folder
        public static string GetAppDataDirectory()
        {
            // Local, non-roaming app data of the account running the process, so a service account
            // gets its own profile here.
            var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(appDataPath, ProductName);
        }

        // Gets the LocalSystem's AppData folder
        public static string GetSvcAppDataDirectory()
        {
            // Uses the current ProductName; the overload builds the same path for any other
            // product name.
            return GetSvcAppDataDirectory(ProductName);
        }

        public static string GetSvcAppDataDirectory(string productName)
        {
            var windowsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // Builds the local system profile path from the Windows folder directly, so every
            // account gets the same folder, for example
            // "C:\Windows\system32\config\systemprofile\appdata\local\Foo".
            return Path.Combine(windowsFolder, @"system32\config\systemprofile\appdata\local\" + productName);
        }

        private static string getSvcSubAppDataDirectory(string subDirectory)
        {
            return Path.Combine(GetSvcAppDataDirectory(), subDirectory);
        }

        // Gets the shared folder for all users
        public static string GetProgramDataDirectory()
        {
            return GetProgramDataDirectory(ProductName);
        }

        public static string GetProgramDataDirectory(string productName)
        {
            // CommonApplicationData is machine-wide and shared by all users.
            var roamingAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(roamingAppDataPath, productName);
        }

        public static string GetCollectedLogsDirectory()
        {
            // Collected logs go to a fixed folder name under the machine-wide data folder,
            // whatever ProductName is.
            var roamingAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(roamingAppDataPath, CollectedLogsFolderName);
        }

        /// <summary>
        /// Both names hold the same text but sit under different parents: the service log folder
        /// and the service data folder.
        /// </summary>
        public static readonly string FireflyLogFolderName = "firefly";
        public static readonly string FireflyFolderName = "firefly";
        private static string getProgramDataSubDirectory(string subDirectory)
        {
            return Path.Combine(GetProgramDataDirectory(), subDirectory);
        }

        public static string GetSvcLogAppDataDirectory()
        {
            // Service log folder, for example ...\systemprofile\appdata\local\Foo\log.
            return getSvcSubAppDataDirectory("log");
        }

        public static string GetCommonAppLogsDirectory()
        {
            // Machine-wide log folder under the shared data folder, not under the service profile;
            // the plap logs nest inside it.
            return getProgramDataSubDirectory("log");
        }

        public static readonly string PlapLogFolderName = "plap";
        public static string GetPlapLogsDirectory()
        {
            return Path.Combine(GetCommonAppLogsDirectory(), PlapLogFolderName);
        }

        public static string GetSvcCrachDumpsAppDataDirectory()
        {
            return getSvcSubAppDataDirectory("CrashDumps");
        }
        public static string GetSvcUpdateAppDataDirectory()
        {
            return getSvcSubAppDataDirectory("Updates");
        }

        public static string GetSsoConfigPath()
        {
            // The SSO configuration lives in the service profile folder, not in a user's folder.
            return Path.Combine(GetSvcAppDataDirectory(), "sso-config.json");
        }


        public static string GetAppDataDirectory(string subDirectory)
        {
            return Path.Combine(GetAppDataDirectory(), subDirectory);
        }

        public static string GetExtractedUpdateDirectory()
        {
            // Per-user extraction folder; GetExtractedUpdaterExePath expects the updater directly
            // inside it.
            return GetAppDataDirectory("ExtractedUpdate");
        }

        public static string GetExtractedUpdaterExePath()
        {
            
            // For example, with ProductName "Foo" this gives <user local app
            // data>\Foo\ExtractedUpdate\Foo.Updater.exe.
            return Path.Combine(GetExtractedUpdateDirectory(), ProductName + UpdaterSuffixWithExtension);
        }

        public static string GetLogsDirectory()
        {
            // Per-user log folder, separate from the service log folder and the machine-wide log
            // folder.
            return GetAppDataDirectory("Log");
        }

        public static string GetFireflyLogsDirectory()
        {
            // Firefly logs nest inside the service log folder: ...\log\firefly.
            return Path.Combine(GetSvcLogAppDataDirectory(), FireflyLogFolderName);
        }

        public static string GetFireflyWorkDirectory()
        {
            return Path.Combine(GetSvcAppDataDirectory(), FireflyFolderName);
        }

        public static string GetSelfProtectionWorkDirectory()
        {
            // ProtectionFolderName is declared further down, but it is initialized with the type,
            // before this method can run.
            return Path.Combine(GetSvcAppDataDirectory(), ProtectionFolderName);
        }

        public static readonly string FireflyLibFolderName = "firefly";
        public static readonly string ProtectionFolderName = "protection";
        public static readonly string BinFolderName = "bin";
        public static string GetFireflyLibraryFolder()
        {
            // Points into the bin folder next to the executables: <exe dir>\bin\firefly.
            return Path.Combine(GetAbsolutePath(BinFolderName), FireflyFolderName);
        }

        /// <summary>
        /// Lists top-level files only. Any failure (missing folder, access denied, bad path) is
        /// logged as a warning and returned as an empty list, so callers cannot tell a missing
        /// folder from an empty one.
        /// </summary>
        public static IList<string> GetFiles(string filePath)
        {
            try
            {
                return Directory.GetFiles(filePath);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "failed to get files");
                return new List<string>();
            }
        }

        /// <summary>
        /// Collects the files of the folder and of its immediate sub-folders, one level deep, not
        /// the whole tree.
        /// </summary>
        public static List<string> GetAllFiles(string directoryPath)
        {
            var allFiles = new List<string>();

            allFiles = GetFiles(directoryPath).ToList();
            // If listing the sub-folders fails, the files gathered so far are returned instead of
            // an error.
            try
            {
                foreach (string subDirectory in Directory.GetDirectories(directoryPath))
                {
                    // Goes through GetFiles, so a sub-folder that cannot be read adds nothing and
                    // the loop continues.
                    allFiles.AddRange(GetFiles(subDirectory).ToList());
                }
                return allFiles;
            }
            catch (Exception e)
            {
                Logger.Warn(e, "GetAllFiles failed");
                return allFiles;
            }
        }

        public static string GetUserUpdateFolder(string userProfilePath)
        {
            // A null, empty or whitespace profile path is logged and gives null; otherwise the
            // result is <profile>\Updates.
            if (string.IsNullOrWhiteSpace(userProfilePath))
            {
                Logger.Warn("userProfilePath is empty");
                return null;
            }

            return Path.Combine(userProfilePath, "Updates");
        }

        public static string GetSettingsDirectory(string sid)
        {
            // The SID becomes a folder name under the user's product folder. An empty string makes
            // Path.Combine return the product folder itself.
            return Path.Combine(GetAppDataDirectory(), sid);
        }

        public static string GetSettingsJsonFilePath(string sid = null)
        {
            // A null SID is turned into an empty string because Path.Combine rejects null. The
            // file then sits directly in the product folder, for example
            // ...\Foo\foo_settings_new.json.
            return Path.Combine(GetSettingsDirectory(sid ?? string.Empty), GetSettingsJsonFileName());
        }

        public static string GetSettingsJsonFileName()
        {
            return GetSettingsJsonFileName(ProductName);
        }
        public static string GetSettingsJsonFileName(string productName)
        {
            // For example, "Zenrora" gives "zenrora_settings_new.json". ToLower uses the current
            // culture.
            return productName.ToLower() + "_settings_new.json";
        }

        /// <summary>
        /// Grants full control to the world SID, so a process under any account can open, wait on
        /// and release a mutex created with these settings.
        /// </summary>
        public static MutexSecurity GetDefaultMutexAccessRights()
        {
            // https://docs.microsoft.com/en-us/windows/win32/sync/synchronization-object-security-and-access-rights

            MutexAccessRule rule = new MutexAccessRule(new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);

            MutexSecurity securitySettings = new MutexSecurity();
            securitySettings.AddAccessRule(rule);

            return securitySettings;
        }

        /// <summary>
        /// The leading dot keeps "Foo.HelperService" from matching, while "Foo.Service" matches.
        /// </summary>
        public static bool IsService => ExeName.Contains(".Service");

        /// <summary>
        /// Holds the same value as AppKeyName.
        /// </summary>
        public static string ProductRegistryPath => @"SOFTWARE\" + ProductName;

        /// <summary>The key that product keys sit under: RegistryRoot + product name.</summary>
        public static string RegistryRoot => @"SOFTWARE\";

        /// <summary>
        /// Built from ExeDir and ProductName rather than by suffix swapping, so it does not depend
        /// on which role is running.
        /// </summary>
        public static string WgHostExePath => Path.Combine(ExeDir, ProductName + WgHostSuffixWithExtension);

        public static string OsQueryPath => GetAbsolutePath(@"bin\osqueryi.exe");

        /// <summary>The file of the settings kept as XML before the JSON settings file.</summary>
        public static string GetSettingsXmlFileName()
        {
            return ProductName.ToLower() + "_settings.xml";
        }

        /// <summary>
        /// The product's local app data folder of the current user, or, given a SID, of that user
        /// (from the profile list). A SID with a leading backslash, as registry hive names give
        /// it, is taken as it is. Null when the user's profile is not known.
        /// </summary>
        public static string GetAppDataPath(string sid = null)
        {
            if (string.IsNullOrEmpty(sid))
            {
                return GetAppDataDirectory();
            }

            try
            {
                // Avoids a doubled backslash: "S-1-5-21-1" and "\S-1-5-21-1" both give
                // ProfileList\S-1-5-21-1.
                string separator = sid.StartsWith(@"\") ? string.Empty : @"\";
                // A SID with no key makes RegistryManager throw ArgumentException, which the catch
                // turns into null. A value that is not a string becomes null through as.
                string profilePath = RegistryManager.GetValue(ProfileListKeyName + separator + sid, "ProfileImagePath") as string;
                // Environment variables in the stored profile path are expanded before
                // AppData\Local and the product name are appended.
                return string.IsNullOrEmpty(profilePath) ? null : Path.Combine(Environment.ExpandEnvironmentVariables(profilePath), @"AppData\Local", ProductName);
            }
            catch (Exception e)
            {
                Logger.Debug(e, $"No profile for {sid}");
                return null;
            }
        }

        private static string ProfileListKeyName => @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";

        private static string ServiceTcpPortValueName => "ServiceTcpPort";

        /// <summary>Saves the local TCP port the service listens on, for the desktop program.</summary>
        public static bool StoreServiceTcpPort(int port)
        {
            try
            {
                // Creates the product key if it does not exist yet, so storing works before any
                // other value has been written.
                RegistryManager.CreateKeyAndSetValue(AppKeyName, ServiceTcpPortValueName, port);
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to store the service tcp port");
                return false;
            }
        }

        public static int GetServiceTcpPort()
        {
            // Throws when the key is missing (RegistryManager), or when the value is absent or not
            // stored as an integer (the cast).
            return (int)RegistryManager.GetValue(AppKeyName, ServiceTcpPortValueName);
        }

        public static bool ShouldAgentUpdateOnBoot(Version currentVersion)
        {
            return VersionHelper.ShouldAgentUpdateOnBoot(currentVersion);
        }

        public static string GetStaticWorkspace()
        {
            try
            {
                // A missing value gives null through the null-conditional calls. Trim removes any
                // single quotes at either end of the stored text. A missing key is logged and
                // gives null.
                return RegistryManager.GetValue(@"SOFTWARE\" + ProductName, Constants.StaticWorkspace)?.ToString()?.Trim('\'');
            }
            catch (Exception e)
            {
                Logger.Error(e, $@"Failed to read {Constants.StaticWorkspace} value from registry path: SOFTWARE\" + ProductName);
                return null;
            }
        }

        public static void DeleteStaticWorkspace()
        {
            try
            {
                // RegistryManager ignores an absent value here; only a missing key or an access
                // failure reaches the catch and is logged.
                RegistryManager.DeleteValue(@"SOFTWARE\" + ProductName, Constants.StaticWorkspace);
            }
            catch (Exception e)
            {
                Logger.Error(e, $@"Failed to delete {Constants.StaticWorkspace} value from registry path: SOFTWARE\" + ProductName);
            }
        }

        internal static string GetBuiltProductName(Assembly assembly)
        {
            // A null assembly or a missing attribute both fall through to ProductName.
            string builtProductName = assembly?.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
            if (!string.IsNullOrEmpty(builtProductName))
                return builtProductName;

            return ProductName;
        }

        internal static string GetBuiltInstallFolderName(Assembly assembly)
        {
            // Takes the first metadata entry whose key equals "InstallFolderName" with
            // case-sensitive comparison.
            string builtInstallFolderName = assembly?.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "InstallFolderName")?.Value;
            if (!string.IsNullOrEmpty(builtInstallFolderName))
                return builtInstallFolderName;

            // Fallback when the metadata entry is missing or empty.
            return @"Perimeter 81";
        }

        /// <summary>
        /// Appends the updater suffix and then drops the extension, giving names like
        /// "Foo.Updater", the form that lookup of processes by name expects.
        /// </summary>
        internal static IReadOnlyList<string> GetUpdaterProcessNames()
        {
            // Distinct with a case-insensitive comparison keeps a single entry when ProductName is
            // already "Zenrora".
            return new[] { ProductName, "Zenrora" }
                .Select(name => Path.GetFileNameWithoutExtension(name + UpdaterSuffixWithExtension))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }
}
