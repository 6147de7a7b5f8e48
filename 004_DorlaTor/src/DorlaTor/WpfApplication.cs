/*
 * Boots and runs the WPF client UI. RunWithEmbeddedAssemblies loads DLLs embedded as resources and
 * hands command-line processing to AppStartup. OnStartup sets up logging, global exception hooks,
 * URI schemes, the settings holder, the tray icon, the service client and a dependency-injection
 * container, then picks a startup path from the arguments. The Windows service is reached through
 * an IPC client whose connection events drive update checks, runtime settings, DPC state and idle
 * monitoring. The settings holder, service client and service provider live in fields exposed
 * under several accessor names, and OnExit stops idle monitoring and update checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using NavigationWindow = DorlaTor.Views.NavigationWindow;
using System.Windows.Threading;
using AgentStartup;
using App.Shell;
using AppHostContracts;
using AutoUpdate;
using ClientUi;
using DeviceContracts;
using GalaSoft.MvvmLight.Messaging;
using Info;
using JumpLists;
using Launcher;
using MainWindowPlacement;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using NLog;
using Reporting;
using DorlaTor.Contracts;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.FeatureFlags;
using DorlaTor.Core.IdleMonitoring;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.Security;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Core.WebApiForSmb.Auth0.SilentSso;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Imaging;
using DorlaTor.Languages;
using DorlaTor.SkinManagement;
using DorlaTor.Uninstall;
using DorlaTor.ViewModel;
using DorlaTor.ViewModel.DependenciesManagers;
using DorlaTor.ViewModel.ExternalModulesWrappers;
using DorlaTor.ViewModel.Wrappers;
using DorlaTor.ViewModel.Wrappers.ExternalModulesWrappers;
using DorlaTor.ViewModel.Wrappers.StaticModulesWrappers;
using ShellIcons;
using SilentSsoLogin;
using UiDispatcher;
using ViewModelContracts;

namespace DorlaTor;
using EventReporting = global::Reporting.EventReporting; // the service's EventReporting namespace would hide the class here

public partial class WpfApplication : Application, IAppContext
{
    /// <summary>
    /// Static and assigned only in InitApplicationLogic, so the static helpers below use ?. on it
    /// in case they run before that.
    /// </summary>
    private static Logger _logger;
    /// <summary>
    /// Set in RunWithEmbeddedAssemblies before any logger exists. InitApplicationLogic writes it as
    /// a warning once the logger is up, and only when it is non-zero.
    /// </summary>
    private int _dllHardeningErrorCode;

    public const string SysTrayMenuDefaultKey = "SysTrayMenuDefault";

    public System.Version CurrentAppVersion => Utils.GetCurrentAppVersion;

    private TaskbarIconVm _taskbarIconVm;

    public TaskbarIconVm GetTaskbarIconVm() => _taskbarIconVm;

    ITaskbarIconVm IAppContext.TaskbarIconVm => GetTaskbarIconVm();

    /// <summary>
    /// Assigned once in InitApplicationLogic; every accessor below returns null before that.
    /// </summary>
    private AppStartupController _appSettings;

    public AppStartupController GetAppSettings() => _appSettings;

    // The same holder under the name most callers use.
    public AppStartupController GetApp() => _appSettings;

    public static WpfApplication Instance => GetInstance();

    /// <summary>
    /// The SID of the account running the process, read at construction. LoadLanguageFromUserConfig
    /// uses it to pick the per-user config, and it is null when the token has no user SID.
    /// </summary>
    private readonly string _currentUserSid = WindowsIdentity.GetCurrent().User?.Value;

    private System.Windows.Forms.NotifyIcon _notifyIcon;

    /// <summary>
    /// Built in InitApplicationLogic2 and null until then, which is why callers such as the IPC
    /// disconnect handler and StartIdleMonitoring reach it through ?.
    /// </summary>
    private static IServiceProvider _serviceProvider;
    public static IServiceProvider GetServiceProvider() => _serviceProvider;
    public static IServiceProvider ServiceProvider => _serviceProvider;
    public static void SetServiceProvider(IServiceProvider serviceProvider) => _serviceProvider = serviceProvider;

    /// <summary>
    /// Created in InitApplicationLogic from the settings holder; the DI factories for IAppServices,
    /// IImageLoader, IVpnSvc and IStatisticsSvc all read it through GetServiceHub.
    /// </summary>
    private ServiceUiClient _serviceUiClient;

    internal ServiceUiClient GetServiceHub() => _serviceUiClient;
    internal ServiceUiClient GetAppServices() => _serviceUiClient;

    // Application.Current as this class, and the same holders under the other names their readers use.
    public static new WpfApplication Current => Application.Current as WpfApplication;
    public static WpfApplication GetCurrent() => GetInstance();
    public AppStartupController Context => _appSettings;
    internal ServiceUiClient ClientApp => _serviceUiClient;
    internal ServiceUiClient GetServiceUiClient() => _serviceUiClient;
    internal ServiceUiClient GetServices() => _serviceUiClient;
    internal IAppServices ApplicationServices() => _serviceUiClient;
    // ... and the names the older pages and windows (LocationPage, SettingsWindow) read them by.
    public static WpfApplication OpenVpnSingleton => GetInstance();
    public AppStartupController Settings => _appSettings;
    /// <summary>
    /// Returns a new locator on each call rather than a shared one.
    /// </summary>
    public ViewModelLocator GetViewModelLocator() => new ViewModelLocator();
    /// <summary>
    /// A direct cast, so a main window of any other type throws InvalidCastException;
    /// GetNavigationService below instead yields null while MainWindow is null.
    /// </summary>
    public NavigationWindow GetMainWindow() => (NavigationWindow)MainWindow;
    // The older tray icon, whose menu listed the locations; the current tray is the NotifyIcon above, with no
    // such menu, so there is none.
    public Hardcodet.Wpf.TaskbarNotification.TaskbarIcon Icon => null;

    public NavigationService GetNavigationService() => ((NavigationWindow)MainWindow)?.NavigationService;

    public int RunWithEmbeddedAssemblies()
    {
        // Hardening is applied before any embedded assembly is loaded, so it governs those loads
        // too.
        _dllHardeningErrorCode = DllSearchOrderHardening.Apply();
        var assemblies = new Dictionary<string, Assembly>();
        var currentAssembly = Assembly.GetExecutingAssembly();
        // Every manifest resource whose name ends in ".dll" is treated as an assembly image and
        // read fully into memory.
        var resources = currentAssembly.GetManifestResourceNames().Where(n => n.EndsWith(".dll"));
        foreach (var resourceName in resources)
        {
            using var stream = currentAssembly.GetManifestResourceStream(resourceName);
            if (stream == null) continue;
            var assemblyData = new byte[stream.Length];
            stream.Read(assemblyData, 0, assemblyData.Length);
            try
            {
                // Entries are keyed by the full manifest resource name, and images that fail to
                // load are skipped and never resolvable.
                assemblies.Add(resourceName, Assembly.Load(assemblyData));
            }
            catch (Exception)
            {
                // Ignore it. Exceptions would be thrown when loading wpfhost.dll
            }
        }
        AppDomain.CurrentDomain.AssemblyResolve +=
            (_, args) =>
            {
                var assemblyName = new AssemblyName(args.Name);
                var dllName = $"{assemblyName.Name}.dll";
                return assemblies.ContainsKey(dllName)
                    ? assemblies[dllName]
                    : null;
            };

        // AppStartup handles the command line, and its exit code becomes this method's return
        // value.
        var startupHelper = new AppStartup(this);

        var cmdArgs = Environment.GetCommandLineArgs();

        startupHelper.HandleCommandLineArgs(cmdArgs);

        // Tooltip show duration becomes Int32.MaxValue milliseconds for every DependencyObject, so
        // tooltips stay up while hovered instead of closing after the default timeout.
        System.Windows.Controls.ToolTipService.ShowDurationProperty.OverrideMetadata(
            typeof(DependencyObject), 
            new FrameworkPropertyMetadata(Int32.MaxValue));

        return startupHelper.GetExitCode();
    }

    /// <summary>
    /// The first step of OnStartup. The logger is created before anything else logs, exception
    /// hooks go in before the service client exists, and the IPC handlers attached at the end are
    /// in place before OnStartup calls ConnectAsync.
    /// </summary>
    private void InitApplicationLogic()
    {
        _logger = LogManager.GetCurrentClassLogger();
        if (_dllHardeningErrorCode != 0)
        {
            _logger.Warn($"DllSearchOrderHardening: failed with error code {_dllHardeningErrorCode}");
        }

        var isFirstSession = false;

        // The same version, executable and CPU facts go to both the class logger and the "starts"
        // logger.
        foreach (var logger in new[] { _logger, LogManager.GetLogger("starts") })
        {
            logger.Info($"Assembly.Version is {GetType().Assembly.GetName().Version}");
            logger.Info($"Assembly.FullName is {GetType().Assembly.FullName}");
            logger.Trace("Product name = " + DorlaTorProcess.ProductName);
            logger.Trace("Exe name = " + DorlaTorProcess.ExeName);
            logger.Trace("Exe path = " + DorlaTorProcess.ExePath);
            logger.Trace("Exe dir  = " + DorlaTorProcess.ExeDir);
            logger.Trace(CpuInfo.GetInfoDescription());
        }
        
        CheckHealthOfMuiCache();
        
        // Makes legacy code-page encodings available to Encoding.GetEncoding, which .NET Core and
        // later do not include by default.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        AppDomain.CurrentDomain.UnhandledException += UnhandledDomainExceptionHandler;
        Current.DispatcherUnhandledException += UnhandledDispatcherExceptionHandler;
        TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        // Forces software rendering for the whole process, not per window.
        RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;

        // Each scheme in SupportedSchemas is registered to launch the UI executable.
        foreach (var scheme in Core.Constants.SupportedSchemas)
            SchemeHandler.RegisterUriScheme(scheme, DorlaTorProcess.ProductName + " scheme", DorlaTorProcess.UiExePath);

        EnableModernTls();

        _logger.Info($"Running as {(IsRunningAsAdmin() ? "admin" : "user")}");
        try
        {
            _logger.Info($"Current sid = {Process.GetCurrentProcess().OwnerSid()}, account = {Environment.UserDomainName}\\{Environment.UserName}");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to get user details");
        }

        JumpListManager.Initialize(DorlaTorProcess.ProductName + "Process");

        // The controller is taken from the command-line protocol choice before it is published in
        // the field.
        var appSettings = new AppStartupController();

        appSettings.PreferredProtocol = ConnectionStatus2.FromCommandLineArgs(Environment.GetCommandLineArgs());

        _appSettings = appSettings;

        // Read here and captured by the first-connect handler below, so that handler sees the
        // value as of this line, not a later one.
        isFirstSession = GetAppSettings().DpcCheckPassed;

        if (GetAppSettings().HasLicense && GetAppSettings().ClientVersion != null)
            ShellNotifier.RefreshShellIcons();

        UiThread.WaitForDispatcher();

        _notifyIcon = new System.Windows.Forms.NotifyIcon();

        _taskbarIconVm = new TaskbarIconVm();
        GetTaskbarIconVm().Init(_notifyIcon);

        SharedConfig.Initialize();

        // The service client must exist before the IPC handlers below are attached and before any
        // DI factory resolves IAppServices.
        _serviceUiClient = new ServiceUiClient(GetAppSettings());

        Autorun.InitSingleton(DorlaTorProcess.ExePath, GetServiceHub().ServiceConfigSvc);
        // On the first connection, autorun is enabled only when isFirstSession was true, and
        // update checking starts in every case.
        GetServiceHub().IpcClient.OnConnected += (_, __) =>
        {
            _logger.Info("Windows service connected for the first time.");

            // Enable autorun and autoconnect on first launch
            if (isFirstSession)
            {
                Autorun.Instance.Enable(true, AutorunReason.FirstRunAutoConnectAndAppLaunch);
            }

            UpdateCheckScheduler.StartUpdateChecking();
        };
        GetServiceHub().IpcClient.OnReconnected += (sender, args) => { _logger.Info("Windows service reconnected."); };
        // On disconnect the idle manager is stopped if the provider can supply one; any exception
        // is logged as a warning and does not escape the IPC event.
        GetServiceHub().IpcClient.OnDisconnected += (sender, args) =>
        {
            _logger.Info("Windows service disconnected.");

            // Stop idle time monitoring when service disconnects
            try
            {
                var idleTimeManager = DorlaTor.WpfApplication.GetServiceProvider()?.GetService<IClientIdleTimeManager>();
                idleTimeManager?.Stop();
                _logger.Info("Stopped idle time monitoring due to service disconnect");
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Failed to stop idle time monitoring on service disconnect");
            }
        };
    }

    public static WpfApplication GetInstance() => Application.Current as WpfApplication;

    /// <summary>
    /// Order matters. Both init methods must run before the UninstallGuard resolves its DI
    /// services, and every OnConnected handler must be attached before ConnectAsync at the end.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        // Must do this early, before other configuration happens
        InitApplicationLogic();
        InitApplicationLogic2();
        
        // Load language
        InitializeLanguage();

        // Built with services from the container, so it depends on InitApplicationLogic2 having
        // run.
        var uninstallGuard = new UninstallGuard(
            e, 
            GetServiceProvider().GetRequiredService<InternalDependenciesManager>(),
            GetServiceProvider().GetRequiredService<IProcessExitService>(),
            new ConfirmationCodeService());

        // A relaunch argument without the uninstall flag means another instance is already active:
        // the user is told and the app shuts down.
        if (AppStartup.IsRelaunchArg(e.Args))
        {
            if (uninstallGuard.IsLaunchedWithFlag() == false)
            {
                MessageBox.Show($"Looks like {DorlaTorProcess.ProductName} is already running. Exiting now…", DorlaTorProcess.ProductName);
                Current.Shutdown();
                return;
            }
        }
        
        // With the uninstall flag, only the uninstall check runs. StartupUri is never set and
        // ConnectAsync is never called, so no main window opens from this path.
        if (uninstallGuard.IsLaunchedWithFlag())
        {
            uninstallGuard.RunUninstallCheck();
            return;
        }

        // Shutdown and uninstall arguments call base.OnStartup without setting StartupUri or
        // connecting to the service.
        if (AppStartup.IsShutdownArg(e.Args) ||
            AppStartup.IsUninstallArg(e.Args))
        {
            base.OnStartup(e);
            return;
        }
        else if (AppStartup.IsSettingsArg(e.Args))
        {
            _logger.Info("Agent started after successful update");

            // The upgrade result is reported once the service connects: true here, false in the
            // failed-update branch. The returned task is not awaited.
            GetServiceHub().IpcClient.OnConnected += (sender, args) =>
            {
                GetServiceHub().IpcCallInvoker.ExecuteCallAsync<bool>(
                    typeof(IAgentUpdatesSvc),
                    nameof(IAgentUpdatesSvc.OnUpgradeCompleted),
                    true);
            };
        }
        else if (AppStartup.HasUpgradeFailedReason(e.Args))
        {
            _logger.Warn("Agent started after failed update");
            // Only when the failure reason names the agent is the settings flag below set; other
            // failure reasons just report false.
            bool showError = AppStartup.HasUpgradeFailedWithAgentReason(e.Args);
            if (showError)
            {
                GetAppSettings().IsUserSignedIn = true;
            }
            // Same report as the success branch, but with false as the upgrade result.
            GetServiceHub().IpcClient.OnConnected += (sender, args) =>
            {
                GetServiceHub().IpcCallInvoker.ExecuteCallAsync<bool>(
                    typeof(IAgentUpdatesSvc),
                    nameof(IAgentUpdatesSvc.OnUpgradeCompleted),
                    false);
            };
        }
        else if (AppStartup.IsBackgroundArg(e.Args))
        {
            _logger.Info("Agent started after silent install");
            GetAppSettings().IsSwgEnabled = true;
        }
        else if (AppStartup.IsNoAutoUpdateArg(e.Args))
        {
            _logger.Info("Agent started after user switch");
            GetAppSettings().IsKillSwitchEnabled2 = true;
        }
        // Reported on every path that reaches this point, that is, after any of the argument
        // branches and for no special argument; the task is not awaited.
        EventReporting.ReportEventAsync(ReportingEvent.BuildStartAgentAppEvent(), false);

        // Setting StartupUri before base.OnStartup makes WPF create the navigation window from
        // this XAML.
        var uri = new Uri("Views\\NavigationWindow.xaml", UriKind.Relative);
        StartupUri = uri;

        //Select all text in a field if it is focused directly with a mouse or if it is clicked.
        EventManager.RegisterClassHandler(typeof(TextBox), 
            UIElement.PreviewMouseLeftButtonDownEvent, 
            new MouseButtonEventHandler(SelectivelyIgnoreMouseButton<TextBox>));
        EventManager.RegisterClassHandler(typeof(TextBox), 
            UIElement.GotKeyboardFocusEvent, 
            new RoutedEventHandler(SelectAllTextOnFocus));
        EventManager.RegisterClassHandler(typeof(PasswordBox), 
            UIElement.PreviewMouseLeftButtonDownEvent, 
            new MouseButtonEventHandler(SelectivelyIgnoreMouseButton<PasswordBox>));
        EventManager.RegisterClassHandler(typeof(PasswordBox), 
            UIElement.GotKeyboardFocusEvent, 
            new RoutedEventHandler(SelectAllTextOnFocus));

        GetServiceHub().IpcClient.OnConnected += OnOnConnected;
        GetServiceHub().IpcClient.OnReconnected += OnOnReconnected;
        // IpcClient raises OnConnected once, so connecting starts only now that every handler above
        // is attached. It is not awaited: everything that depends on the service runs in the
        // connection event handlers.
        GetServiceHub().IpcClient.ConnectAsync();

        base.OnStartup(e);
    }
    
    /// <summary>
    /// Registers everything as singletons. Factory lambdas run lazily on first resolve, so they see
    /// WpfApplication's fields as they stand then. For example, INavigationServiceWrapper wraps
    /// whatever GetNavigationService returns at first resolve, which is null if MainWindow does not
    /// exist yet.
    /// </summary>
    private void InitApplicationLogic2()
    {
        var services = new ServiceCollection();
        services.AddSingleton<IApplicationWrapper, ApplicationWrapper>();
        services.AddSingleton<IApplicationDispatcherWrapper, ApplicationDispatcherWrapper>();
        services.AddSingleton<INavigationServiceWrapper>((sp) => new NavigationServiceWrapper(WpfApplication.GetInstance().GetNavigationService()));
        services.AddSingleton<IBackgroundWorkerWrapper, BackgroundWorkerWrapper>();
        services.AddSingleton<IAuthUrlParserWrapper, AuthUrlParserWrapper>();
        services.AddSingleton<ITrustedNetworkDialogService, TrustedNetworkDialogService>();
        services.AddSingleton<IProcessExitService, ProcessExitService>();
        services.AddSingleton<IDorlaTorAppWrapper, DorlaTorAppWrapper>();
        services.AddSingleton<IAppCommandsWrapper, AppCommandsWrapper>();

        services.AddSingleton<IDeviceInfoProvider, DeviceInfoProvider>();
        services.AddSingleton<IBrowserWrapper, BrowserWrapper>();
        services.AddSingleton<IWhoAmIWrapper, WhoAmIWrapper>();
        services.AddSingleton<IVpnService>((sp) => WpfApplication.GetInstance().GetAppSettings());
        services.AddSingleton<IAppServices>((sp) => WpfApplication.GetInstance().GetServiceHub());
        services.AddSingleton<IImageLoader>((sp) => WpfApplication.GetInstance().GetServiceHub().ImageProvider);
        services.AddSingleton<ISkinManager>((sp) => SkinManager.Default);
        services.AddSingleton<IAppContext>((sp) => WpfApplication.GetInstance());
        services.AddSingleton<IVpnSvc>((sp) => WpfApplication.GetInstance().GetServiceHub().SvcClientFactory.Create<IVpnSvc>());
        services.AddSingleton<IStatisticsSvc>((sp) => WpfApplication.GetInstance().GetServiceHub().SvcClientFactory.Create<IStatisticsSvc>());
        services.AddSingleton<IFeatureFlagService>((sp) => FeatureFlagService.Default);
        // The idle manager is built from the login service of the resolved IAppServices, that is,
        // the service client.
        services.AddSingleton<IClientIdleTimeManager>((sp) =>
        {
            return new ClientIdleTimeManager(sp.GetRequiredService<IAppServices>().LoginSvc);
        });
        services.AddSingleton<IEntraSubjectTokenProvider, EntraSilentSsoProvider>();
        services.AddSingleton<ISilentSsoLoginService, SilentSsoLoginService>();
        services.AddSingleton<ExternalDependenciesManager>();
        services.AddSingleton<StaticDependenciesManager>();
        services.AddSingleton<InternalDependenciesManager>();
        // The tracker is created with a null argument.
        services.AddSingleton<MainWindowPlacementTracker>(sp =>
        {
            return new MainWindowPlacementTracker(null);
        });

        SetServiceProvider(services.BuildServiceProvider());
    }

    /// <summary>
    /// async void, so all work is wrapped in try/catch. An exception escaping here would reach the
    /// dispatcher handler and could terminate the process.
    /// </summary>
    private async void OnOnConnected(object sender, EventArgs e)
    {
        try
        {
            // Check runtime settings _after_ the connection to service is established
            if (WebApi.AppConfig != null)
                await GetServiceHub().ServiceConfigSvc.SetRuntimeSettings(ServiceRuntimeSettings.FromAppConfig(WebApi.AppConfig));

            var appSettings = WpfApplication.GetInstance().GetAppSettings();

            // A separate client factory is built on the hub's call invoker just to query the DPC
            // state for the current user.
            var dpcInformerSvcClient = new SvcClientFactory(WpfApplication.GetInstance().GetServiceHub().IpcCallInvoker).Create<IDpcInformerSvc>();
            appSettings.DpcCheckPerformedForUser = await dpcInformerSvcClient.IsDpcCheckPerformedForUser();

            // Check login state and start idle monitoring if already logged in
            var loginStatus = await GetServiceHub().LoginSvc.GetLoginStatus();
            // A null status is treated the same as not logged in, so idle monitoring is not
            // started.
            if (loginStatus?.Status == LoginStatus.LoggedIn)
            {
                // User is already logged in, start idle monitoring
                var idleTimeManager = WpfApplication.GetServiceProvider()?.GetService<IClientIdleTimeManager>();
                idleTimeManager?.Start();
                _logger.Info("Started idle time monitoring - user already logged in");
            }
        }
        catch (Exception exc)
        {
            _logger.Error(exc, "Failed to initialize on service connect");
        }
    }

    /// <summary>
    /// Re-sends the runtime settings on reconnect, blocking until the call completes. Unlike
    /// OnOnConnected, it does not refresh DPC or idle state.
    /// </summary>
    private void OnOnReconnected(object sender, EventArgs e)
    {
        if (WebApi.AppConfig != null)
            GetServiceHub().ServiceConfigSvc.SetRuntimeSettings(ServiceRuntimeSettings.FromAppConfig(WebApi.AppConfig)).GetAwaiter().GetResult();
    }

    /// <summary>
    /// The user config value is passed to LanguageManager, which resolves the fallbacks. On any
    /// exception the failure is logged and the current language is left unchanged.
    /// </summary>
    private void InitializeLanguage()
    {
        try
        {
            var userSelected = LoadLanguageFromUserConfig();
            var effectiveLanguage = LanguageManager.GetEffectiveLanguageCode(userSelected);
            LanguageManager.ChangeLanguage(effectiveLanguage);
            _logger.Info($"Language initialized to: {effectiveLanguage} (source order: UserConfig > ui.lang > OS > default=en)");
        }
        catch (Exception ex)
        {
            _logger.Warn($"Failed to determine/apply language: {ex.Message}");
        }
    }

    private string LoadLanguageFromUserConfig()
    {
        _logger.Trace("Loading from user config.");
        var configManager = new UserConfigManager();
        // Returns null when the config cannot be loaded or names no language, which lets
        // GetEffectiveLanguageCode fall back to its other sources.
        if (!configManager.LoadConfig(_currentUserSid) || string.IsNullOrEmpty(configManager.UserConfig.SelectedLanguage))
        {
            _logger.Trace("User config missing or does not specify a language. Falling back to next source.");
            return null;
        }

        return configManager.UserConfig.SelectedLanguage;
    }

    /// <summary>
    /// The idle manager is stopped, then disposed, with errors ignored. Update checks stop after
    /// that, and disposing the NotifyIcon removes it from the tray.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            _serviceProvider?.GetService<IClientIdleTimeManager>()?.Stop();
            _serviceProvider?.GetService<IClientIdleTimeManager>()?.Dispose();
        }
        catch (Exception)
        {
            // Ignore
        }

        UpdateCheckScheduler.StopUpdateChecking();
        _notifyIcon.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Refresh navigations are cancelled outright. For other navigations, the outgoing page and its
    /// DataContext are unregistered from the messenger so they stop receiving messages.
    /// </summary>
    protected override void OnNavigating(NavigatingCancelEventArgs e)
    {
        if (e.NavigationMode == NavigationMode.Refresh)
        {
            e.Cancel = true;
            return;
        }

        if (GetNavigationService() != null &&
            GetNavigationService().Content is Page oldContent)
        {
            Messenger.Default.Unregister(oldContent);
            // A DataContext that implements IMainPageHost stays registered, since it is not tied
            // to the page being left.
            if (oldContent.DataContext != null && oldContent.DataContext is not IMainPageHost)
            {
                Messenger.Default.Unregister(oldContent.DataContext);
            }
        }
        base.OnNavigating(e);
    }

    /// <summary>
    /// The main window takes the new page's title, the tray text gets the short display name if it
    /// is still empty, and the jump list is rebuilt for the page.
    /// </summary>
    protected override void OnNavigated(NavigationEventArgs e)
    {
        base.OnNavigated(e);
        if(e.Content is not Page newContent)
            return;

        MainWindow.Title = newContent.Title;
        if (string.IsNullOrEmpty(GetTaskbarIconVm().Text))
        {
            GetTaskbarIconVm().Text = SkinManager.Default.AppDispNameShort;
        }

        JumpListManager.RefreshJumpList(newContent);
    }

    private void SystrayMenuOpened(object sender, RoutedEventArgs e)
    {
        AppShell.ShowMainWindow();
    }

    /// <summary>
    /// Called before the app closes itself. Its only mouse handling is the class handlers that
    /// OnStartup registers for text boxes, which WPF cannot unregister and which do not block
    /// closing, so nothing is left to remove here; the main window's hook is removed by its own
    /// UninstallHook.
    /// </summary>
    public void UninstallProgrammaticallyOnlyMouseHook()
    {
    }

    /// <summary>
    /// Checks whether the current token is in the built-in Administrators role; under UAC, an
    /// administrator running unelevated gets false.
    /// </summary>
    public static bool IsRunningAsAdmin()
    {
        var id = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(id);

        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element to the nearest T. If that control does not
    /// yet hold focus, it is focused and the click is marked handled, so no caret placement undoes
    /// the select-all done on focus. Clicks inside an already focused control pass through.
    /// </summary>
    private void SelectivelyIgnoreMouseButton<T>(object sender, MouseButtonEventArgs e) where T : UIElement
    {
        // Find the clicked element
        DependencyObject parent = e.OriginalSource as UIElement;
        while (parent != null && !(parent is T))
            parent = VisualTreeHelper.GetParent(parent);

        if (parent is UIElement element)
        {
            // Set focus so SelectAllTextOnFocus can run
            if (!element.IsKeyboardFocusWithin)
            {
                element.Focus();
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Registered for both TextBox and PasswordBox, so both source types are tested.
    /// </summary>
    private void SelectAllTextOnFocus(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is TextBox textBox)
            textBox.SelectAll();
        if (e.OriginalSource is PasswordBox { } passwordBox)
            passwordBox.SelectAll();
    }

    /// <summary>
    /// The return value is ignored here: a domain-level unhandled exception cannot be marked
    /// handled.
    /// </summary>
    private static void UnhandledDomainExceptionHandler(object sender, UnhandledExceptionEventArgs e)
    {
        FatalExceptionObjectHandler(e.ExceptionObject as Exception, "Unhandled fatal domain-level exception");
    }

    /// <summary>
    /// Handled becomes true only for the exceptions FatalExceptionObjectHandler lets through
    /// (cancellation and IPC disconnect); otherwise the process is terminated there.
    /// </summary>
    private void UnhandledDispatcherExceptionHandler(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        e.Handled = FatalExceptionObjectHandler(e.Exception, "Unhandled fatal dispatcher exception");
    }

    /// <summary>
    /// Every unobserved task exception is marked observed. An IPC disconnect wrapped inside is
    /// logged as a warning, and anything else is logged as an error with its full inner chain.
    /// </summary>
    private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
        if (e?.Exception?.InnerException is IpcDisconnectedException)
        {
            _logger.Warn(e?.Exception);
            e.SetObserved();
            return;
        }

        e.SetObserved();
        _logger.Error(e.Exception, UnwrapAggregateExceptionForLogging(e.Exception));
    }

    /// <summary>
    /// For an AggregateException wrapping an IOException, the result is "[ [ (AggregateException)
    /// msg ][ (IOException) msg ] ]": one bracketed entry per level, walking InnerException down.
    /// </summary>
    private string UnwrapAggregateExceptionForLogging(AggregateException ex)
    {
        var result = $"[ ({ex.GetType().Name}) {ex?.Message} ]";
        for (var inner = ex?.InnerException; inner != null; inner = inner.InnerException)
        {
            result += $"[ ({inner.GetType().Name}) {inner?.Message} ]";
        }

        return "[ " + result + " ]";
    }

    /// <summary>
    /// While the app is quitting, logs and calls Terminate(-100, 2000). Otherwise it logs the whole
    /// chain and returns true only for OperationCanceledException or IpcDisconnectedException.
    /// Anything else, including a null exception, leads to Terminate(-100, 5000) and false.
    /// </summary>
    private static bool FatalExceptionObjectHandler(Exception e, string frameworkRelatedMsg)
    {
        if (AppShell.IsQuitting())
        {
            _logger.Error(e, "Exception while closing the form: ");
            ProcessTerminator.Terminate(-100, 2000);

            return false;
        }

        if (e != null)
        {
            // The loop starts at e itself, so the outer exception is also logged as an "Inner
            // error" line before the Fatal entry.
            for (var innerException = e;
                 innerException != null;
                 innerException = innerException.InnerException)
            {
                _logger.Error(innerException, "  Inner error: " + innerException.Message);
            }

            _logger.Fatal(e, frameworkRelatedMsg);
            if (e is OperationCanceledException || e is IpcDisconnectedException)
            {
                return true;
            }
        }

        ProcessTerminator.Terminate(-100, 5000);
        return false;
    }

    private void CheckHealthOfMuiCache()
    {
        try
        {
            // Opened writable so a mismatched value can be deleted. A missing key is turned into
            // an exception and ends up as a warning.
            var muiCache = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"SOFTWARE\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache",
                true);
            if (muiCache == null)
            {
                throw new Exception(
                    @"Cant't find SOFTWARE\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache section in registry");
            }

            var expectedKey = $"{DorlaTorProcess.ExePath}.FriendlyAppName";
            var curValue = muiCache.GetValue(expectedKey);
            // Any value other than the short display name, including a missing one, leads to
            // deletion. When the value is absent, DeleteValue throws and the catch below logs a
            // warning.
            if (curValue?.ToString() != SkinManager.Default.AppDispNameShort)
            {
                // Deleting the FriendlyAppName to mitigate the problem with displaying the wrong application name in
                // the "Select how this link app should open" dialog.
                _logger.Info(
                    $"{expectedKey}='{curValue}', expected '{SkinManager.Default.AppDispNameShort}'. Removing the value.");
                muiCache.DeleteValue(expectedKey);
            }
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, "Exception during MUI cache check");
        }
    }

    /// <summary>
    /// Starts idle time monitoring
    /// </summary>
    public static void StartIdleMonitoring()
    {
        try
        {
            // The provider is null before InitApplicationLogic2 runs, and that case is logged as
            // unavailable, the same as an unregistered manager.
            var idleTimeManager = GetServiceProvider()?.GetService<IClientIdleTimeManager>();
            if (idleTimeManager != null)
            {
                idleTimeManager.Start();
                _logger?.Info("Idle time monitoring started via WpfApplication");
            }
            else
            {
                _logger?.Warn("IClientIdleTimeManager not available for starting");
            }
        }
        catch (Exception ex)
        {
            _logger?.Warn(ex, "Failed to start idle time monitoring via WpfApplication");
        }
    }

    /// <summary>
    /// Stops idle time monitoring
    /// </summary>
    public static void StopIdleMonitoring()
    {
        try
        {
            // Mirrors StartIdleMonitoring, with the same null-provider handling.
            var idleTimeManager = GetServiceProvider()?.GetService<IClientIdleTimeManager>();
            if (idleTimeManager != null)
            {
                idleTimeManager.Stop();
                _logger?.Info("Idle time monitoring stopped via WpfApplication");
            }
            else
            {
                _logger?.Warn("IClientIdleTimeManager not available for stopping");
            }
        }
        catch (Exception ex)
        {
            _logger?.Warn(ex, "Failed to stop idle time monitoring via WpfApplication");
        }
    }

    internal static void EnableModernTls()
    {
        // Replaces, rather than adds to, the process-wide protocol set, leaving only TLS 1.2 and
        // 1.3 enabled for ServicePointManager-based connections.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
    }
}
