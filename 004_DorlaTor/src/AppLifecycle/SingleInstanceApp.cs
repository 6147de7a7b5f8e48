/*
 * Wraps a WPF application in a single-instance host that reads command-line switches and decides
 * what each launch does. ProcessCommandLine sets up logging and then calls the base Run. OnStartup
 * handles the first instance, which either only terminates, only runs uninstall cleanup, or takes
 * a named mutex and blocks in the WPF message loop, recording its exit code. OnStartupNextInstance
 * handles launches that arrive while an instance is running, and passes quit, terminate,
 * uninstall, about and login callback URLs to the tray commands and the current page. Terminate
 * and uninstall switches also stop other same-named processes that have PresentationCore.ni.dll
 * loaded.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualBasic.ApplicationServices;
using NLog;
using NLog.Config;
using DorlaTor;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Http;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Misc;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.ViewModel;
using DorlaTor.Views;
using Analytics;
using SingleInstance;
using StartupArguments;
using TrayIcon;


namespace AppLifecycle
{
    // ReSharper disable once ClassNeverInstantiated.Global
    public class SingleInstanceApp : SingleInstanceApplicationBase
    {
        /// <summary>
        /// The WPF application whose Run call blocks inside OnStartup and supplies the exit code.
        /// </summary>
        private readonly System.Windows.Application application;
        /// <summary>
        /// Created with ownership in OnStartup and kept in this field while the instance runs; it
        /// is never assigned when single-instance enforcement is off.
        /// </summary>
        private System.Threading.Mutex singleInstanceMutex;
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Optional window handed to the WPF Run; it is cleared after Run returns, so a later
        /// startup runs without it.
        /// </summary>
        private System.Windows.Window mainWindow;

        // ReSharper disable once ConvertToAutoProperty
        public System.Windows.Window MainWindow
        {
            get { return mainWindow; }
            set { mainWindow = value; }
        }

        /// <summary>
        /// Stays 0 until OnStartup stores the value returned by the WPF Run, so launches that only
        /// terminate or uninstall report 0.
        /// </summary>
        public int GetExitCode()
        {
            return exitCode;
        }

        private void SetExitCode(int value)
        {
            exitCode = value;
        }

        private int exitCode;

        /// <summary>
        /// Uses the entry assembly's description attribute text, and falls back to the version
        /// reported by the current WpfApplication only when that attribute is absent.
        /// </summary>
        public static string CurrentVersion
        {
            get
            {
                var attribute = (AssemblyDescriptionAttribute)Assembly.GetEntryAssembly()
                    .GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false).FirstOrDefault();
                return attribute == null
                    ? WpfApplication.GetCurrent().CurrentAppVersion.ToString()
                    : attribute.Description;
            }
        }

        public SingleInstanceApp(System.Windows.Application application)
        {
            this.application = application;
        }

        public static bool HasQuitArg(IEnumerable<string> args)
        {
            return ContainsArg(args, AppCommands.Quit);
        }

        public static bool HasTerminateArg(IEnumerable<string> args)
        {
            return ContainsArg(args, AppCommands.Terminate);
        }

        public static bool HasFlagC(IEnumerable<string> args)
        {
            return AppLifecycle.SingleInstanceApp.ContainsArg(args, AppCommands.FlagC);
        }

        public static bool HasUninstallArg(IEnumerable<string> args)
        {
            return AppLifecycle.SingleInstanceApp.ContainsArg(args, AppCommands.Uninstall);
        }

        public static bool HasFlagD(IEnumerable<string> args)
        {
            return AppLifecycle.SingleInstanceApp.ContainsArg(args, AppCommands.FlagD);
        }

        public static bool HasUpgradeFailedArg(IEnumerable<string> args)
        {
            return AppLifecycle.SingleInstanceApp.ContainsArg(args, AppCommands.UpgradeFailed);
        }

        public static bool HasFlagE(IEnumerable<string> args)
        {
            return AppLifecycle.SingleInstanceApp.ContainsArg(args, AppCommands.FlagE);
        }

        public static bool HasSilentArg(IEnumerable<string> args)
        {
            return AppLifecycle.SingleInstanceApp.ContainsArg(args, AppCommands.Silent);
        }

        public static bool HasUninstallEnforcementArg(IEnumerable<string> args)
        {
            return AppLifecycle.SingleInstanceApp.ContainsArg(args, AppCommands.UninstallEnforcement);
        }

        /// <summary>
        /// An argument matches only when it equals the command in full, ignoring case, so an
        /// argument that merely starts with the command text does not count. Every Has... helper
        /// above goes through here, and a null sequence throws from LINQ.
        /// </summary>
        private static bool ContainsArg(IEnumerable<string> args, string command)
        {
            return args.Contains(command, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sends no quit request itself. Each matching process gets up to 2000 ms to exit, is then
        /// killed, and gets up to another 2000 ms, so one stuck process can hold this method for
        /// about 4 seconds. An exception for one process is swallowed and the loop moves on to the
        /// next.
        /// </summary>
        private void TerminateOtherInstances()
        {
            var thisProcess = Process.GetCurrentProcess();
            // The process list is read once, and the filter drops this process and any same-named
            // process without the WPF module loaded.
            foreach (var other in Process.GetProcessesByName(thisProcess.ProcessName).ToList().Where(p =>
                         AppLifecycle.SingleInstanceApp.IsOtherInstance(thisProcess, p)).ToList())
            {
                try
                {
                    if (other.WaitForExit(2000))
                    {
                        Log.Info("Other {1} process (pid:{0}) exited correctly", other.Id,
                            DorlaTorProcess.ExeName);
                    }
                    else
                    {
                        Log.Warn(
                            "Timed out while trying to shutdown {1} process (pid:{0}) correctly. Now trying to terminate, which might leave VPN connections open.",
                            other.Id, DorlaTorProcess.ExeName);
                        other.Kill();

                        if (other.WaitForExit(2000))
                        {
                            Log.Info("Successfully terminated other {1} process (pid:{0})", other.Id,
                                DorlaTorProcess.ExeName);
                        }
                        else
                        {
                            Log.Error("Failed to terminate running {1} process (pid:{0})", other.Id,
                                DorlaTorProcess.ExeName);
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Only the uninstall-enforcement switch turns enforcement off, and in that case OnStartup
        /// skips creating the mutex.
        /// </summary>
        protected override bool ShouldEnforceSingleInstance(string[] args)
        {
            if (AppLifecycle.SingleInstanceApp.HasUninstallEnforcementArg(args))
            {
                Log.Info("In uninstall enforcement flow. Allowing multiple instances.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// If reading the candidate's module list throws, for example for a process that cannot be
        /// inspected, the candidate is treated as not an instance and is never waited on or killed.
        /// </summary>
        private static bool IsOtherInstance(System.Diagnostics.Process current, System.Diagnostics.Process candidate)
        {
            try
            {
                return candidate.Id != current.Id && candidate.Modules.OfType<ProcessModule>().Any(IsPresentationCoreModule);
            }
            catch
            {
                return false;
            }
        }

        private static bool IsPresentationCoreModule(ProcessModule module)
        {
            try
            {
                return "PresentationCore.ni.dll".Equals(module.ModuleName, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The diagnostics context values are set before the configuration loads so that layouts in
        /// it can use them. An NLog.config next to the executable takes priority over the copy
        /// embedded in the assembly, and the stream and XML reader are disposed once parsing ends.
        /// </summary>
        private static void ConfigureLogging()
        {
            GlobalDiagnosticsContext.Set("logDir", DorlaTorProcess.GetLogsDirectory());
            GlobalDiagnosticsContext.Set("assemblyVersion", Assembly.GetEntryAssembly().GetName().Version);
            GlobalDiagnosticsContext.Set("os", Environment.OSVersion.VersionString);
            LoggingConfiguration configuration;
            var configFile = Path.Combine(DorlaTorProcess.ExeDir, "NLog.config");
            Stream configStream = File.Exists(configFile)
                ? File.OpenRead(configFile)
                : Assembly.GetExecutingAssembly().GetManifestResourceStream($"{nameof(DorlaTor)}.NLog.config");
            var setupBuilder = LogManager.Setup().AddTaskId();
            using (configStream)
            using (var configReader = System.Xml.XmlReader.Create(configStream))
                configuration = new XmlLoggingConfiguration(configReader, null, setupBuilder.LogFactory);

            setupBuilder.LoadConfiguration(configuration);
        }

        public void ProcessCommandLine(string[] args)
        {
            try
            {
                // Logging is configured first so that everything Run triggers is written with the
                // loaded configuration.
                AppLifecycle.SingleInstanceApp.ConfigureLogging();
                // A CantStartSingleInstanceException from the base Run is swallowed so the
                // terminate and uninstall steps below still run.
                Run(args);
            }
            catch (CantStartSingleInstanceException)
            {
            }

            // These steps run in this process after Run returns. When both switches are present,
            // TerminateOtherInstances runs twice before cleanup.
            if (AppLifecycle.SingleInstanceApp.HasTerminateArg(args) ||
                AppLifecycle.SingleInstanceApp.HasUninstallArg(args))
            {
                if (AppLifecycle.SingleInstanceApp.HasTerminateArg(args)) TerminateOtherInstances();
                if (AppLifecycle.SingleInstanceApp.HasUninstallArg(args))
                {
                    TerminateOtherInstances();
                    UninstallCleanup();
                }
            }
        }

        /// <summary>
        /// Disables autorun for both reasons through an IPC client on the main pipe, then deletes
        /// the app data directory. Any exception is logged to the eventlog logger and swallowed,
        /// and the steps after the failing one are skipped: if disabling autorun throws, the
        /// settings directory stays in place.
        /// </summary>
        public void UninstallCleanup()
        {
            var uninstallLogger = LogManager.GetLogger("eventlog");
            try
            {
                var clientFactory =
                    new SvcClientFactory(new ClientCallInvoker(new IpcClient(DorlaTorProcess.MainPipeName, false)));
                Autorun.InitSingleton(DorlaTorProcess.ExePath, clientFactory.Create<IServiceConfigSvc>());

                Autorun.Instance.Enable(false, AutorunReason.Unknown);
                Autorun.Instance.Enable(false, AutorunReason.ApplicationStart);

                var appDataDirPath = DorlaTorProcess.GetAppDataDirectory();
                uninstallLogger.Info("Clearing up settings directory on uninstall: " + appDataDirPath);

                DeleteDirectory(appDataDirPath);
            }
            catch (Exception ex)
            {
                uninstallLogger.Error(ex, "Unexpected exception while uninstalling");
            }
        }

        /// <summary>
        /// Deletes depth-first. Files at each level have their attributes cleared so read-only ones
        /// can be deleted, subdirectories are emptied recursively, and then the now-empty directory
        /// is removed non-recursively. A missing directory is a no-op.
        /// </summary>
        private static void DeleteDirectory(string directoryPath)
        {
            if (!Directory.Exists(directoryPath)) return;
            var files = Directory.GetFiles(directoryPath);
            var directories = Directory.GetDirectories(directoryPath);
            foreach (var file in files)
            {
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }

            foreach (var directory in directories)
            {
                DeleteDirectory(directory);
            }

            Directory.Delete(directoryPath, false);
        }

        protected override void OnStartup(Microsoft.VisualBasic.ApplicationServices.StartupEventArgs args)
        {
            var startLogger = NLog.LogManager.GetLogger("starts.header");
            startLogger.Info(
                $"This will write a nice header into the log file - the actual layout is in NLog.config");

            Log.Info("Command line args: " + string.Join("  ", args.CommandLine));

            // Blocks the startup thread for 15000 ms before any switch is handled.
            if (AppCommands.HasStartupDelay())
            {
                Thread.Sleep(15000);
            }

            // A terminate launch starts no UI; ProcessCommandLine stops the other instances after
            // Run returns.
            if (AppLifecycle.SingleInstanceApp.HasTerminateArg(args.CommandLine)) return;
            if (AppLifecycle.SingleInstanceApp.HasUninstallArg(args.CommandLine))
            {
                // Pending log entries are flushed before cleanup deletes the app data directory.
                NLog.LogManager.Flush();
                UninstallCleanup();
                return;
            }

            if (ShouldEnforceSingleInstance(args.CommandLine.ToArray()))
            {
                // Created with initial ownership and kept in a field. The name is the product name
                // plus a fixed suffix, so every process of the same product uses the same mutex.
                singleInstanceMutex = new System.Threading.Mutex(true, DorlaTorProcess.ProductName + "-798A390F-90A8-4DBA-BAA8-69B3B41B3ADC");
                singleInstanceMutex.SetAccessControl(DorlaTorProcess.GetDefaultMutexAccessRights());
            }

            // Run blocks until the WPF application shuts down, and its return value becomes the
            // exit code.
            if (MainWindow == null)
                SetExitCode(application.Run());
            else
            {
                SetExitCode(application.Run(MainWindow));
                MainWindow = null;
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first matching switch wins; for example, a command
        /// line with both the quit and about switches only quits. Switches that return early skip
        /// both the window display and the base call at the end.
        /// </summary>
        protected override void OnStartupNextInstance(StartupNextInstanceEventArgs args)
        {
            Log.Info("Anoter app instance attempted to start. Its command line args:  " +
                            string.Join(" ", args.CommandLine.ToArray()));

            if (HasUpgradeFailedArg(args.CommandLine))
            {
                Log.Info("Upgrade failed before agent stop. Retrying in 10 minutes.");
                AnalyticsReporter.Report(ReportingEvent
                    .BuildEvent("Upgrade", "UPGRADE_FAILED").WithError("",
                        "Failure in updater before agent stop"), false);
                return;
            }

            if (HasQuitArg(args.CommandLine))
            {
                TrayIconCommands.QuitApp.Execute(null);
                return;
            }

            if (HasTerminateArg(args.CommandLine))
            {
                TrayIconCommands.Quit(false, true, true);
                return;
            }

            if (HasUninstallArg(args.CommandLine))
            {
                TrayIconCommands.Quit(false, true, true);
                UninstallCleanup();
                return;
            }

            if (ContainsArg(args.CommandLine, AppCommands.About))
            {
                TrayIconCommands.GetShowAbout().Execute(null);
                return;
            }

            if (ContainsArg(args.CommandLine, AppCommands.Ignored))
            {
                return;
            }

            // CommandLine[1] is treated as a login callback URL. If it fails AuthUrlParser
            // validation, the launch is logged and dropped without showing the window.
            if (args.CommandLine.Count > 1)
            {
                var url = args.CommandLine[1];

                NameValueCollection urlParameters;
                try
                {
                    urlParameters = AuthUrlParser.ParseAndValidate(url);
                }
                catch (ArgumentException ex)
                {
                    Log.Warn($"Rejected callback URL: {ex.Message}");
                    return;
                }

                // The page shown in the main frame decides where the callback goes. Login and
                // onboarding pages receive it directly, the main page uses it only when it has a
                // tokenType parameter, and any other page ignores it.
                var content = WpfApplication.GetCurrent().GetMainFrame().Content;

                var loginPage = content as LoginPage;
                if (loginPage != null)
                {
                    var loginPageVm = (LoginPageVm)loginPage.DataContext;
                    loginPageVm.CallbackReceived(url);
                }
                else
                {
                    var onboardingPage = content as OnboardingPage;
                    if (onboardingPage != null)
                    {
                        var loginPageVm = (OnboardingPageVm)onboardingPage.DataContext;
                        loginPageVm.CallbackReceived(url);
                    }
                    else if (content is MainPage)
                    {
                        var tokenType = urlParameters.Get("tokenType");
                        if (string.IsNullOrEmpty(tokenType))
                        {
                            Log.Info($"Got callback while logged in, ignoring ({url})");
                        }
                        else
                        {
                            var app = WpfApplication.GetCurrent();

                            app.GetNavigator().GetHistory().Reset();

                            // Sign-out runs on the thread pool. The continuation is scheduled on
                            // the synchronization context that is current in this method, so it
                            // reads the frame content on that context.
                            Task.Run(async () =>
                                {
                                    await TrayIconCommands.SignOutAsync(null, false);
                                    WpfApplication.GetCurrent().GetNavigator().ShowLoginPage();
                                })
                                .ContinueWith(t =>
                                {
                                    // The continuation runs whether sign-out succeeded or faulted.
                                    // It passes the URL on only if the login page is showing by
                                    // then, and otherwise logs an error.
                                    var loginPageNow = WpfApplication.GetCurrent().GetMainFrame().Content as LoginPage;
                                    if (loginPageNow != null)
                                    {
                                        var loginPageVm = (LoginPageVm)loginPageNow.DataContext;
                                        loginPageVm.CallbackReceived(url);
                                    }
                                    else
                                    {
                                        Log.Error("Sign out failed for new callback");
                                    }
                                }, TaskScheduler.FromCurrentSynchronizationContext());
                        }
                    }
                }
            }

            // Reached by URL launches and plain launches; the main window is shown unless the
            // silent switch is present.
            if (!AppLifecycle.SingleInstanceApp.HasSilentArg(args.CommandLine))
                TrayIconCommands.ShowMainWindow();
            base.OnStartupNextInstance(args);
        }
    }
}
