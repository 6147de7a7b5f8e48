/*
 * Starts the agent's WPF user interface as a single instance and acts on its command-line
 * arguments. HandleCommandLineArgs sets up logging and runs the single-instance host. Shutdown or
 * uninstall arguments then make it wait for other UI processes or kill them, and uninstall also
 * disables autorun and deletes the app-data directory. OnStartup runs in the first instance: an
 * optional delay, early exits for shutdown and uninstall, the instance mutex, then the blocking
 * application run. OnStartupNextInstance receives the arguments of later launches and handles
 * upgrade-failure reports, quit, shutdown, uninstall and sign-out requests, and auth callback
 * URLs, which go to whichever page is showing. Callback URLs are cut down to scheme, authority and
 * path before they are logged.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using App.Shell;
using Microsoft.VisualBasic.ApplicationServices;
using NLog;
using Reporting;
using DorlaTor;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Http;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Logging;
using DorlaTor.Core.Misc;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.Security;
using DorlaTor.SingleInstance;
using DorlaTor.ViewModel;
using DorlaTor.Views;
using Zenrora.CrossSolution.Logging;
using WindowDiagnostics;

namespace AgentStartup
{
    using EventReporting = global::Reporting.EventReporting; // the service's EventReporting namespace would hide the class here
    public class AppStartup : SingleInstanceHost
    {
        /// <summary>
        /// The WPF application passed in; OnStartup runs it and keeps its return value as the exit
        /// code.
        /// </summary>
        private readonly Application application;
        /// <summary>
        /// Created only when single instance is enforced, owned from creation. As a field it stays
        /// reachable while application.Run blocks.
        /// </summary>
        private Mutex instanceMutex;

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set from application.Run in OnStartup; stays 0 when OnStartup returns early for shutdown
        /// or uninstall.
        /// </summary>
        private int exitCode;

        public Window MainWindow { get; set; }

        public int GetExitCode()
        {
            return exitCode;
        }

        public static string CurrentVersion
        {
            get
            {
                // Prefers the entry assembly's description attribute; when it is absent, falls
                // back to the running application's CurrentAppVersion.
                var attribute = (AssemblyDescriptionAttribute)Assembly.GetEntryAssembly()
                    .GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false)
                    .FirstOrDefault();
                return attribute == null
                    ? DorlaTor.WpfApplication.GetInstance().CurrentAppVersion.ToString()
                    : attribute.Description;
            }
        }

        public AppStartup(Application app)
        {
            application = app;
        }

        /// <summary>
        /// Each Is*Arg helper goes through HasArg, so a jump-list argument only counts when a whole
        /// argument equals it, ignoring case.
        /// </summary>
        public static bool IsQuitArg(System.Collections.Generic.IEnumerable<string> args)
        {
            return HasArg(args, JumpLists.JumpListArguments.Quit);
        }

        public static bool IsShutdownArg(System.Collections.Generic.IEnumerable<string> args)
        {
            return HasArg(args, JumpLists.JumpListArguments.Exit);
        }

        public static bool IsRelaunchArg(System.Collections.Generic.IEnumerable<string> args)
        {
            return HasArg(args, JumpLists.JumpListArguments.Relaunch);
        }

        public static bool IsUninstallArg(System.Collections.Generic.IEnumerable<string> args)
        {
            return HasArg(args, JumpLists.JumpListArguments.Uninstall);
        }

        public static bool IsSettingsArg(System.Collections.Generic.IEnumerable<string> args)
        {
            return HasArg(args, JumpLists.JumpListArguments.Settings);
        }

        public static bool HasUpgradeFailedReason(System.Collections.Generic.IEnumerable<string> args)
        {
            // Upgrade alone is enough here, so a post-stop failure also matches; the caller checks
            // the stricter reason inside this branch.
            return ParseStartReasons(args).HasFlag(AppStartReasons.Upgrade);
        }

        // Upgrade + agent-stopped bits: the failure happened after the agents were stopped.
        public static bool HasUpgradeFailedWithAgentReason(System.Collections.Generic.IEnumerable<string> args)
        {
            // Parses the joined arguments once and needs both flags; Upgrade without
            // UpgradeStopped means the failure came before the agents stopped.
            var reasons = ParseStartReasons(args);
            return reasons.HasFlag(AppStartReasons.Upgrade) && reasons.HasFlag(AppStartReasons.UpgradeStopped);
        }

        public static bool IsBackgroundArg(System.Collections.Generic.IEnumerable<string> args)
        {
            return HasArg(args, JumpLists.JumpListArguments.Background);
        }

        public static bool IsNoAutoUpdateArg(System.Collections.Generic.IEnumerable<string> args)
        {
            return HasArg(args, JumpLists.JumpListArguments.NoAutoUpdate);
        }

        public static bool IsUninstallEnforcementArg(System.Collections.Generic.IEnumerable<string> args)
        {
            return HasArg(args, JumpLists.JumpListArguments.UninstallEnforcement);
        }

        private static bool HasArg(System.Collections.Generic.IEnumerable<string> args, string arg)
        {
            // Whole-token comparison: an argument that only contains the expected text as a
            // substring does not match.
            return args.Contains(arg, StringComparer.OrdinalIgnoreCase);
        }

        private static AppStartReasons ParseStartReasons(System.Collections.Generic.IEnumerable<string> args)
        {
            // All arguments are joined with spaces and parsed as one string; no arguments, or only
            // blank ones, give None without calling the parser.
            var s = string.Join(" ", args);
            return string.IsNullOrWhiteSpace(s) ? AppStartReasons.None : AppStartReasonCmdArg.Parse(s);
        }

        private void WaitForOtherInstancesToExit()
        {
            var thisProcess = Process.GetCurrentProcess();
            // Picks processes with the same name as this one, other than this one, that have the
            // WPF native-image module loaded.
            var runningProcesses = Process.GetProcessesByName(thisProcess.ProcessName)
                .ToList()
                .Where(p => MultipleInstancesExist(thisProcess, p))
                .ToList();
            
            foreach (var runningProcess in runningProcesses)
            {
                try
                {
                    // Each process gets 2 seconds to exit by itself; on timeout it is killed and
                    // given 2 more, so up to about 4 seconds per process, one after another.
                    if (runningProcess.WaitForExit(2000))
                    {
                        Log.Info("Other {1} process (pid:{0}) exited correctly", runningProcess.Id,
                            DorlaTorProcess.ExeName);
                    }
                    else
                    {
                        Log.Warn("Timed out while trying to shutdown {1} process (pid:{0}) correctly. Now trying to terminate, which might leave VPN connections open.",
                            runningProcess.Id,
                            DorlaTorProcess.ExeName);
                        // Kill skips any orderly shutdown, which is why the warning above mentions
                        // connections left open.
                        runningProcess.Kill();
                        if (runningProcess.WaitForExit(2000))
                        {
                            Log.Info("Successfully terminated other {1} process (pid:{0})",
                                runningProcess.Id, DorlaTorProcess.ExeName);
                        }
                        else
                        {
                            Log.Error("Failed to terminate running {1} process (pid:{0})",
                                runningProcess.Id, DorlaTorProcess.ExeName);
                        }
                    }
                }
                catch
                {
                    // ignored
                }
            }
        }
        
        /// <summary>
        /// Returns false only for the uninstall-enforcement argument; OnStartup then skips the
        /// mutex, so this instance can run next to an existing one.
        /// </summary>
        protected override bool IsSingleInstanceEnforced(string[] args)
        {
            // In the uninstall enforcement flow this instance is allowed to start next to the running one.
            if (IsUninstallEnforcementArg(args))
            {
                Log.Info(
                    "In uninstall enforcement flow. Allowing multiple instances.");
                return false;
            }

            return true;
        }

        private static bool MultipleInstancesExist(Process current, Process other)
        {
            try
            {
                // The Id check comes first, so this process's own modules are never enumerated.
                return other.Id != current.Id && other.Modules.OfType<ProcessModule>().Any(IsPresentationCoreModule);
            }
            catch
            {
                // Couldn't enumerate this process's modules (access denied, already exited, etc) — ignore it
                // rather than letting the exception break the check and crash startup.
                return false;
            }
        }

        private static bool IsPresentationCoreModule(ProcessModule module)
        {
            try
            {
                // Only the native-image file name counts; a process with a different
                // PresentationCore file name is not treated as another instance.
                return "PresentationCore.ni.dll".Equals(module.ModuleName, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Logging is configured before RunSingleInstance so startup messages reach the configured
        /// targets. CantStartSingleInstanceException is swallowed, so the shutdown and uninstall
        /// handling below still runs in a launch that could not become the single instance.
        /// </summary>
        public void HandleCommandLineArgs(string[] args)
        {
            try
            {
                ConfigureLogging();
                RunSingleInstance(args);
            }
            catch (CantStartSingleInstanceException)
            {
                // Ignore. Means that another instance is running
            }
            
            // Shutdown only waits; uninstall waits and then cleans up. With both arguments
            // present, the wait runs twice.
            if (IsShutdownArg(args) || IsUninstallArg(args))
            {
                if (IsShutdownArg(args))
                {
                    WaitForOtherInstancesToExit();
                }

                if (IsUninstallArg(args))
                {
                    WaitForOtherInstancesToExit();
                    RunUninstallCleanup();
                }
            }
        }
        
        public void RunUninstallCleanup()
        {
            var currentClassLogger = LogManager.GetCurrentClassLogger();
            try
            {
                // Builds a client for the service-configuration interface over the main named
                // pipe; Autorun needs it to be initialized.
                var client = new SvcClientFactory(
                    new ClientCallInvoker(new IpcClient(DorlaTorProcess.MainPipeName, false, new ProcessVerifierWrapper()))
                );

                Autorun.InitSingleton(DorlaTorProcess.ExePath, client.Create<IServiceConfigSvc>());
                // Autorun is disabled for both Update and Uninstall reasons, one after the other.
                Autorun.Instance.Enable(false, AutorunReason.Update);
                
                // Now since the Service isn't around anymore, we need to uninstall the app startup shortcuts ourselves
                Autorun.Instance.Enable(false, AutorunReason.Uninstall);
                
                // Also remove Profiles & Settings cache directories cause the Service & App startups aren't there
                var appDataDirectory = DorlaTorProcess.GetAppDataDirectory();
                // Any exception below is logged and swallowed, so cleanup can stop partway, for
                // example with some files already deleted.
                currentClassLogger.Info("Clearing up settings directory on uninstall: " + appDataDirectory);
                DeleteDirectory(appDataDirectory);
            }
            catch (Exception ex)
            {
                currentClassLogger.Error(ex, "Unexpected exception while uninstalling");
            }
        }

        protected override void OnStartup(Microsoft.VisualBasic.ApplicationServices.StartupEventArgs e)
        {
            // Lets mark every log session with this statement because it gives a lot of useful information for debugging and liveliness at the logs.
            LogManager.GetLogger("starts.header").Info("");
            Log.Info("Command line args: " + FormatArgs(e.CommandLine, "  "));
            
            // Putting this on the start of the process so that there is more chances that other processes have already started.
            // Actually, this flow here is only supposed to happen on Windows startup, but just to be sure...
            if (JumpLists.JumpListArguments.HasStartupDelay())
            {
                // Blocks for 15 seconds before anything else, including the shutdown and uninstall
                // checks below.
                System.Threading.Thread.Sleep(15000);
            }

            // Shutdown in the first instance does nothing more: the application never runs and the
            // exit code stays 0.
            if (IsShutdownArg(e.CommandLine))
            {
                return;
            }

            if (IsUninstallArg(e.CommandLine))
            {
                // Pending log entries are flushed before cleanup starts deleting directories.
                LogManager.Flush();
                RunUninstallCleanup();
                return;
            }

            var singleInstanceEnforced = IsSingleInstanceEnforced(e.CommandLine.ToArray());
            if (singleInstanceEnforced)
            {
                // The name is the product name plus a fixed suffix, and the mutex is owned from
                // creation; its access rules come from DorlaTorProcess.
                instanceMutex = new Mutex(true,
                    DorlaTorProcess.ProductName + "-798A390F-90A8-4DBA-BAA8-69B3B41B3ADC");

                instanceMutex.SetAccessControl(DorlaTorProcess.GetDefaultMutexAccessRights());
            }
            // With no preset window the application runs as configured; otherwise it runs with
            // that window, and the property is cleared once Run returns.
            if (MainWindow == null)
            {
                exitCode = application.Run();
            }
            else
            {
                exitCode = application.Run(MainWindow);
                MainWindow = null;
            }
        }

        protected override void OnStartupNextInstance(StartupNextInstanceEventArgs e) {
            // Runs for each later launch with that launch's arguments; the checks below are tried
            // in order, and the first match returns.
            Log.Info("Another app instance attempted to start. Its command line args: "
                     + FormatArgs(e.CommandLine, " ")
                     + " "
                     + WindowStateReader.DescribeWindowState());

            if (HasUpgradeFailedReason(e.CommandLine))
            {
                Log.Info(
                    "Upgrade failed before agent stop. Retrying in 10 minutes.");
                // The event is sent without awaiting it; this branch returns without showing the
                // main window.
                var upgradeFailedEvent = ReportingEvent.BuildEvent("Upgrade", "UPGRADE_FAILED")
                    .WithError("", "Failure in updater before agent stop");
                EventReporting.ReportEventAsync(upgradeFailedEvent, false);

                // Post-stop failures only: a pre-stop failure is retried and must not show the notification.
                if (HasUpgradeFailedWithAgentReason(e.CommandLine))
                {
                    // The null-conditional skips the notification when no main page view model
                    // exists yet.
                    WpfApplication.GetInstance().GetApp().MainPageVm?.ShowUpdateFailedNotification();
                }
                return;
            }
            
            if (IsQuitArg(e.CommandLine))
            {
                // Quit goes through the shell's QuitApp command, while shutdown and uninstall
                // below call AppShell.Quit directly.
                AppShell.QuitApp.Execute(null);
                return;
            }

            if (IsShutdownArg(e.CommandLine))
            {
                AppShell.Quit(false, true, true);
                return;
            }

            if (IsUninstallArg(e.CommandLine))
            {
                AppShell.Quit(false, true, true);
                // Cleanup runs in the running instance after it has been asked to quit.
                RunUninstallCleanup();
                return;
            }
            
            if (HasArg(e.CommandLine, JumpLists.JumpListArguments.SignOut))
            {
                AppShell.GetLogoutCommand().Execute(null);
                return;
            }
            
            // If the app was launched again with windows startup we should exit the function.
            // Its bad from service to trigger an app startup with this arg, but just to be sure we handle any edge case.
            if (JumpLists.JumpListArguments.IsWindowsStartup(e.CommandLine))
            {
                // Repeated Windows-startup launches are only logged; no window is shown.
                Log.Info("Windows startup launch ignored; the agent UI is already running");
                return;
            }
            
            if (HasArg(e.CommandLine, JumpLists.JumpListArguments.Restart))
            {
                // A restart argument is ignored here and does not bring up the main window.
                return;
            }
            
            if (e.CommandLine.Count > 1)
            {
                // The second argument is treated as the callback URL; any other arguments are not
                // read.
                var url = e.CommandLine[1];

                // A callback that fails validation is dropped.
                NameValueCollection parsed;
                object content;
                LoginPage loginPage;
                try
                {
                    // ParseAndValidate throws ArgumentException for a rejected URL; the parsed
                    // query is used only in the MainPage branch.
                    parsed = AuthUrlParser.ParseAndValidate(url);
                }
                catch (ArgumentException ex)
                {
                    // The URL is redacted in the message too, so neither the full URL nor its
                    // query reaches the log.
                    Log.Warn($"Rejected callback URL ({RedactUrl(url)}): {(string.IsNullOrEmpty(url) ? ex.Message : ex.Message.Replace(url, "<redacted>"))}");
                    return;
                }
                // The login and onboarding pages receive the raw URL; on the main page the parsed
                // query decides whether to sign out and sign in again.
                content = WpfApplication.GetInstance().GetNavigationService().Content;
                if ((loginPage = content as LoginPage) != null)
                {
                    ((LoginPageVm)loginPage.DataContext).CallbackReceived(url);
                }
                else if (content is OnboardingPage onboardingPage)
                {
                    ((OnboardingPageVm)onboardingPage.DataContext).CallbackReceived(url);
                }
                else if (content is MainPage)
                {
                    // While logged in, only a tokenType callback or an id_token renewal requested by the
                    // running session is accepted; anything else is ignored.
                    if (!string.IsNullOrEmpty(parsed.Get("tokenType")))
                    {
                        // A tokenType callback always triggers a relog. An id_token callback only
                        // does so when TryRefreshSession returns true.
                        RelogWithCallback(url);
                    }
                    else if (!string.IsNullOrEmpty(parsed.Get("id_token")) && WpfApplication.GetInstance().GetApp().TryRefreshSession())
                    {
                        Log.Info($"Got callback for a requested session renew ({RedactUrl(url)})");
                        RelogWithCallback(url);
                    }
                    else
                    {
                        Log.Info($"Got callback while logged in, ignoring ({RedactUrl(url)})");
                    }
                }
            }
            
            // Reached after callback handling or when no earlier check matched; the window comes
            // forward unless NoAutoUpdate was passed.
            if (IsNoAutoUpdateArg(e.CommandLine) == false)
            {
                AppShell.ShowMainWindow();
            }
             
            // Passes the event on to the base host once this handling is done.
            base.OnStartupNextInstance(e);
        }

        private static void RelogWithCallback(string url)
        {
            // ConnectedSignal is reset before logout starts. Logout and disconnect run on the
            // thread pool, and the continuation runs on the caller's synchronization context, so
            // this must be called from a thread that has one, such as the UI thread. The
            // continuation runs even if logout threw, and passes the URL on only if navigation has
            // reached the login page.
            var vm = WpfApplication.GetInstance().GetApp();
            vm.ConnectedSignal.Reset();
            Task.Run(async () =>
            {
                await AppShell.LogoutAsync(null, false);
                WpfApplication.GetInstance().GetApp().Disconnect();
            }).ContinueWith(_ =>
            {
                if (WpfApplication.GetInstance().GetNavigationService().Content is LoginPage lp)
                {
                    ((LoginPageVm)lp.DataContext).CallbackReceived(url);
                }
                else
                {
                    Log.Error("Sign out failed for new callback");
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
        
        private static string FormatArgs(System.Collections.Generic.IEnumerable<string> args, string separator)
        {
            // Only arguments starting with one of the two callback schemes are redacted;
            // everything else is logged as given.
            return string.Join(separator, args.Select(arg => IsCallbackUrl(arg) ? RedactUrl(arg) : arg));
        }

        private static bool IsCallbackUrl(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            // Both the old and the new scheme count, compared ignoring case and requiring "://"
            // after the name.
            return value.StartsWith(DorlaTor.Core.Constants.OldSchema + "://", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith(DorlaTor.Core.Constants.NewSchema + "://", StringComparison.OrdinalIgnoreCase);
        }

        private static string RedactUrl(string value)
        {
            if (!Uri.TryCreate(value, UriKind.Absolute, out var parsed))
            {
                return "unparsable callback URL";
            }

            return parsed.Scheme + "://" + parsed.Authority + parsed.AbsolutePath;
        }

        private static void DeleteDirectory(string path)
        {
            // A missing directory is a no-op; other IO errors propagate to the caller's catch.
            if (!Directory.Exists(path))
            {
                return;
            }

            // Remove all files and sub directories
            var files = Directory.GetFiles(path);
            var directories = Directory.GetDirectories(path);

            foreach (var file in files)
            {
                // Attributes are reset first so read-only files can be deleted.
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }

            foreach (var directory in directories)
            {
                // Subdirectories are emptied recursively, so the final non-recursive delete finds
                // the directory empty.
                DeleteDirectory(directory);
            }

            // Delete the directory
            Directory.Delete(path, false);
        }
        
        private static void ConfigureLogging()
        {
            // Global context values are set before configuration loads, so layouts that refer to
            // them resolve.
            NLog.GlobalDiagnosticsContext.Set("logDir", DorlaTorProcess.GetLogsDirectory());
            NLog.GlobalDiagnosticsContext.Set("assemblyVersion", Assembly.GetEntryAssembly().GetName().Version);
            NLog.GlobalDiagnosticsContext.Set("os", Environment.OSVersion.VersionString);

            // For multi-process logging support.
            var logSetup = LoggingExtensions.AddTaskId(NLog.LogManager.Setup());
            // Starts from an empty configuration that includes the task-id setup; targets and
            // rules come only from the applier below.
            logSetup.LoadConfiguration(new NLog.Config.LoggingConfiguration(logSetup.LogFactory));
            
            var logSettings = new LogSettingsLoader().Load();
            var logLevel = LogLevelResolver.GetEffectiveStartupLevel(new LogLevelStore());
            // Applies the loaded settings under the "ui" name at the effective startup level.
            NLogSettingsApplier.Apply(NLog.LogManager.Configuration, logSettings,
                "ui", logLevel);
            // Reconfigures loggers already created, such as the static Log field, so they pick up
            // the new rules.
            NLog.LogManager.ReconfigExistingLoggers();
        }
    }
}
