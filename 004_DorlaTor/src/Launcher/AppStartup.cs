/*
 * Runs the launcher's process lifecycle: it reads the command line, handles exit and uninstall
 * requests, and otherwise starts the WPF application. HandleArguments configures NLog, initializes
 * Autorun and calls PafJWQtQ81; if that throws CantStartSingleInstanceException, the exit and
 * uninstall paths still run. OnStartup serves the first instance and ends in Application.Run,
 * whose result GetExitCode returns. OnStartupNextInstance receives the arguments of later launches
 * and turns them into quit, sign-out or callback actions on the running UI. Other instances are
 * recognised by process name plus a loaded PresentationCore native image; they are waited on, then
 * killed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;
using NLog;
using NLog.Config;
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Core.WebApiForSmb;
using DorlaTor.Http;
using DorlaTor.ViewModel;
using DorlaTor.Views;
using Microsoft.VisualBasic.ApplicationServices;
using Process = System.Diagnostics.Process;
using Exception = System.Exception;

namespace Launcher
{
    public class AppStartup : SingleInstanceAppBase
    {
        private readonly Application _application;
        /// <summary>
        /// Created in OnStartup as already owned, and kept in this field while the application
        /// runs.
        /// </summary>
        private Mutex _singleInstanceMutex;
        private static readonly NLog.Logger Log;
        private Window _mainWindow;
        /// <summary>
        /// Stays 0 whenever OnStartup returns before Application.Run is reached.
        /// </summary>
        private int _exitCode;

        /// <summary>
        /// When set before OnStartup runs, this window is passed to Application.Run and cleared
        /// once Run returns.
        /// </summary>
        public Window MainWindow { get { return _mainWindow; } set { _mainWindow = value; } }

        public int GetExitCode() => _exitCode;

        static AppStartup() => Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Falls back to the value from CurrentAppVersion when the entry assembly has no description
        /// attribute.
        /// </summary>
        public static string CurrentVersion
        {
            get
            {
                // Reads the first AssemblyDescriptionAttribute declared directly on the entry
                // assembly. Its text is returned as-is, even when it is empty.
                var description = (AssemblyDescriptionAttribute)Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false).FirstOrDefault();
                if (description == null)
                    return DorlaTor.WpfApplication.GetInstance().CurrentAppVersion.ToString();

                return description.Description;
            }
        }

        public AppStartup(Application application)
        {
            _application = application;
        }

        public static bool IsQuitCommand(IEnumerable<string> args) => HasArgument(args, CommandNames.Quit);

        public static bool IsExitCommand(IEnumerable<string> args) => HasArgument(args, CommandNames.Exit);

        public static bool IsAuxiliaryCommand(IEnumerable<string> args) => HasArgument(args, CommandNames.kfbw039B9W);

        public static bool IsUninstallCommand(IEnumerable<string> args) => HasArgument(args, CommandNames.Uninstall);

        /// <summary>
        /// Matches whole arguments only, ignoring case; an argument that merely contains the name
        /// does not count.
        /// </summary>
        private static bool HasArgument(IEnumerable<string> args, string argument) => args.Contains<string>(argument, StringComparer.OrdinalIgnoreCase);

        private void ShutdownOtherInstances()
        {
            var thisProcess = Process.GetCurrentProcess();
            // Candidates share this process's name. The filter then drops this process itself and
            // any process without PresentationCore.ni.dll loaded.
            foreach (var process in Process.GetProcessesByName(thisProcess.ProcessName)
                                           .ToList()
                                           .Where(p => AppStartup.IsOtherAppInstance(thisProcess, p))
                                           .ToList())
                try
                {
                    // Waits up to 2000 ms for the other instance to exit on its own before killing
                    // it and waiting another 2000 ms, so one stuck process can cost about four
                    // seconds. An exception for one process is swallowed and the loop moves on to
                    // the next.
                    if (process.WaitForExit(2000))
                    {
                        Log.Info("Other {1} process (pid:{0}) exited correctly", process.Id, DorlaTorProcess.ExeName);
                    }
                    else
                    {
                        Log.Warn("Timed out while trying to shutdown {1} process (pid:{0}) correctly. Now trying to terminate, which might leave VPN connections open.", process.Id, DorlaTorProcess.ExeName);
                        process.Kill();

                        if (process.WaitForExit(2000))
                            Log.Info("Successfully terminated other {1} process (pid:{0})", process.Id, DorlaTorProcess.ExeName);
                        else
                            Log.Error("Failed to terminate running {1} process (pid:{0})", process.Id, DorlaTorProcess.ExeName);
                    }
                }
                catch {}
        }

        static bool IsOtherAppInstance(Process current, Process candidate)
        {
            try
            {
                // Reading another process's Modules can throw, for example when access is denied.
                // Any such failure counts as "not another instance".
                return candidate.Id != current.Id && candidate.Modules.OfType<ProcessModule>().Any<ProcessModule>(IsPresentationCoreModule);
            }
            catch
            {
                return false;
            }
        }

        static bool IsPresentationCoreModule(ProcessModule module)
        {
            try
            {
                // Compares the module file name with the name of WPF's PresentationCore native
                // image, ignoring case.
                return "PresentationCore.ni.dll".Equals(module.ModuleName, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        public void HandleArguments(string[] args)
        {
            try
            {
                // Logging is configured first so the later steps can write to the configured
                // targets.
                ConfigureLogging();

                Autorun.InitSingleton(DorlaTorProcess.ExePath);
                // If this throws CantStartSingleInstanceException, the exception is swallowed and
                // the exit and uninstall checks below still run.
                PafJWQtQ81(args);
            }
            catch (CantStartSingleInstanceException) { }

            // With both exit and uninstall arguments, ShutdownOtherInstances runs twice. Uninstall
            // cleanup always runs after a shutdown pass.
            if (IsExitCommand(args) || IsUninstallCommand(args))
            {
                if (IsExitCommand(args))
                    ShutdownOtherInstances();

                if (IsUninstallCommand(args))
                {
                    ShutdownOtherInstances();
                    UninstallCleanup();
                }
            }
        }

        //does:
        //  - log out the agent session
        //  - disable startup
        //  - clear settings dir
        public void UninstallCleanup()
        {
            // Both steps below report through the logger named eventlog.
            var logger = NLog.LogManager.GetLogger("eventlog");

            try
            {
                // Logout is tried only when the stored profile holds a session. The parsed access
                // token, the tenant ID and the device ID build the auth for the Logout call.
                var agentProfile = ProfileStore.f4IVs62j8q();
                if (agentProfile.SdpSession != null)
                {
                    Session agentSession = Session.Parse(agentProfile.SdpSession);
                    string agentDevice = agentProfile.DeviceId ?? null;
                    bool logoutResult = WebApi.NewApiClient().Logout(new SmbWebApiAuth(agentSession.AccessToken, agentProfile.TenantId, null, agentDevice));
                    if (!logoutResult)
                        logger.Error("Failed to logout during uninstall.");
                }
            }
            catch (Exception err)
            {
                logger.Error("Failed to logout during uninstall: ", err);
            }

            // This is a separate try block, so a failed logout does not stop autorun from being
            // disabled or the data directory from being deleted.
            try
            {
                // Autorun is disabled for both the boot and the user-login reasons before the data
                // directory is removed.
                Autorun.Instance.Enable(false, AutorunReason.BootInitialize);
                Autorun.Instance.Enable(false, AutorunReason.UserLogin);
                string dataDir = DorlaTorProcess.GetAppDataDirectory();
                logger.Info("Clearing up settings directory on uninstall: " + dataDir);
                // DeleteDirectory does nothing for a missing path; any exception it throws lands
                // in the catch below.
                DeleteDirectory(dataDir);
            }
            catch (Exception err)
            {
                logger.Error("Unexpected exception while uninstalling", err);
            }
        }

        protected override void OnStartup(Microsoft.VisualBasic.ApplicationServices.StartupEventArgs a)
        {
            var headerLogger = LogManager.GetLogger("header");
            headerLogger.Info("This will write a nice header into the log file - the actual layout is in NLog.config");
            Log.Info("Command line args: " + string.Join("  ", a.CommandLine));

            // An exit command starts nothing, and the exit code stays 0.
            if (IsExitCommand(a.CommandLine))
            {
                return;
            }

            // A pending boot-time update also ends startup before any mutex or window is created.
            if (ShouldUpdateOnBoot())
            {
                Log.Info("Quitting the app before UI shows up - due to the scheduled AutoUpdate.");
                return;
            }

            // The uninstall path runs its cleanup directly and returns, so no mutex is created and
            // Application.Run is never called.
            if (IsUninstallCommand(a.CommandLine))
            {
                //flush log mgr since we're not going through app.run/shutdown.
                LogManager.Flush();
                UninstallCleanup();
                return;
            }

            // The mutex is created already owned, named from the product name plus a fixed suffix.
            // Its access rights are then replaced by the defaults from DorlaTorProcess.
            this._singleInstanceMutex = new Mutex(true, DorlaTorProcess.ProductName + "-798A390F-90A8-4DBA-BAA8-69B3B41B3ADC");
            this._singleInstanceMutex.SetAccessControl(DorlaTorProcess.GetDefaultMutexAccessRights());

            // Running openvpn processes are killed before the UI starts.
            KillOpenVpnProcesses();

            // Run blocks until the application shuts down, and its return value becomes the exit
            // code.
            if (this.MainWindow == null)
            {
                this._exitCode = this._application.Run();
            }
            else
            {
                this._exitCode = this._application.Run(this.MainWindow);
                this.MainWindow = null;
            }
        }

        protected override void OnStartupNextInstance(StartupNextInstanceEventArgs a)
        {
            Log.Info("Anoter app instance attempted to start. Its command line args:  " + string.Join(" ", a.CommandLine.ToArray()));
            // The checks run in order: quit, exit, uninstall, sign-out, restart. Each one returns
            // without showing the main window.
            if (IsQuitCommand(a.CommandLine))
            {
                AppController.QuitApp.Execute(null);
                return;
            }

            if (IsExitCommand(a.CommandLine))
            {
                // Exit and uninstall both call AppController.Quit(false, true); uninstall then
                // runs the same cleanup as the first-instance path.
                AppController.Quit(false, true);
                return;
            }

            if (IsUninstallCommand(a.CommandLine))
            {
                AppController.Quit(false, true);
                UninstallCleanup();
                return;
            }

            if (HasArgument(a.CommandLine, CommandNames.SignOut))
            {
                AppController.GetLogoutCommand().Execute(null);
                return;
            }

            // A restart request is only logged above and is otherwise ignored.
            if (HasArgument(a.CommandLine, CommandNames.Restart))
            {
                return;
            }

            if (a.CommandLine.Count > 1)
            {
                string url = a.CommandLine[1];
                if (url.StartsWith(DorlaTorProcess.ProductName.ToLower() + "://"))
                {
                    // The URL goes to whichever page the main window shows. The login and
                    // onboarding pages take it directly; on the main page it matters only if it
                    // carries a tokenType.
                    var mainWindowContent = DorlaTor.WpfApplication.GetInstance().GetNavigationService().Content;
                    if (mainWindowContent is LoginPage loginPage)
                    {
                        ((LoginPageVm)loginPage.DataContext).CallbackReceived(url);
                    }
                    else if (mainWindowContent is OnboardingPage onBoardingPage)
                    {
                        ((OnboardingPageVm)onBoardingPage.DataContext).CallbackReceived(url);
                    }
                    else if (mainWindowContent is MainPage)
                    {
                        var callbackParsed = HttpUtility.ParseCallbackUrl(url);
                        var tokenType = callbackParsed.Get("tokenType");
                        // While signed in, a callback without tokenType is logged and dropped.
                        if (string.IsNullOrEmpty(tokenType))
                        {
                            Log.Info("Got callback while logged in, ignoring (" + url + ")");
                        }
                        else
                        {
                            // The connected signal is reset first; then logout and disconnect run
                            // on a background thread.
                            DorlaTor.WpfApplication.GetInstance().GetApp().ConnectedSignal.Reset();

                            Task.Run(async () =>
                            {
                                await AppController.LogoutAsync(null, false);
                                DorlaTor.WpfApplication.GetInstance().GetApp().Disconnect();
                            }).ContinueWith((t =>
                            {
                                // This continuation runs whether or not the logout succeeded, on
                                // the synchronization context captured when it was scheduled. The
                                // URL is replayed only if navigation now shows a login page.
                                var page = DorlaTor.WpfApplication.GetInstance().GetNavigationService().Content;
                                if (page is LoginPage signedOutLoginPage)
                                {
                                    ((LoginPageVm)signedOutLoginPage.DataContext).CallbackReceived(url);
                                }
                                else
                                {
                                    Log.Error("Sign out failed for new callback");
                                }
                            }), TaskScheduler.FromCurrentSynchronizationContext());
                        }
                    }
                }
            }

            // Every argument set that gets this far, including callbacks that were handled or
            // ignored, brings the main window forward before the base handler runs.
            AppController.ShowMainWindow();
            base.OnStartupNextInstance(a);
        }

        private static void KillOpenVpnProcesses()
        {
            try
            {
                // Kills every process named openvpn. The first exception ends the loop and is
                // swallowed, so processes later in the list are left running.
                foreach (var process in Process.GetProcessesByName("openvpn"))
                    process.Kill();
            }
            catch (Exception)
            { }
        }

        private static void DeleteDirectory(string path)
        {
            // A missing path is a no-op, which also ends the recursion. The non-recursive
            // Directory.Delete at the end succeeds because the files and subdirectories are
            // removed first.
            if (!Directory.Exists(path))
                return;

            //Delete all files from the Directory
            foreach (string filepath in Directory.GetFiles(path))
            {
                // Attributes are reset to Normal so read-only files can be deleted.
                File.SetAttributes(filepath, FileAttributes.Normal);
                File.Delete(filepath);
            }

            //Delete all child Directories
            foreach (string childDirectory in Directory.GetDirectories(path))
                DeleteDirectory(childDirectory);

            //Delete a Directory
            Directory.Delete(path, false);
        }

        private static void ConfigureLogging()
        {
            // These global values are available to layouts in the NLog configuration, such as the
            // log directory path.
            GlobalDiagnosticsContext.Set("logDir", DorlaTorProcess.GetLogsDirectory());
            GlobalDiagnosticsContext.Set("assemblyVersion", Assembly.GetEntryAssembly().GetName().Version);
            GlobalDiagnosticsContext.Set("os", Environment.OSVersion.VersionString);

            // An NLog.config placed beside the executable overrides the embedded
            // DorlaTor.NLog.config resource. If neither exists, the stream is null and
            // XmlReader.Create throws.
            string overriddenConfig = Path.Combine(DorlaTorProcess.ExeDir, "NLog.config");

            var logConfigStream = File.Exists(overriddenConfig)
                ? File.OpenRead(overriddenConfig)
                : Assembly.GetExecutingAssembly().GetManifestResourceStream("DorlaTor.NLog.config");

            // Both the stream and the reader are disposed once the configuration is loaded.
            using (logConfigStream)
                using(XmlReader reader = XmlReader.Create(logConfigStream))
                    LogManager.Configuration = new XmlLoggingConfiguration(reader, null);
        }

        public static bool ShouldUpdateOnBoot()
        {
            // Delegates to DorlaTorProcess, passing the running app's version.
            return DorlaTorProcess.ShouldAgentUpdateOnBoot(DorlaTor.WpfApplication.GetInstance().CurrentAppVersion);
        }
    }
}
