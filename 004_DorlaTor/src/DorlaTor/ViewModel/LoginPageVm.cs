/*
 * Drives the sign-in page and its quick-access variant. Login starts either from a browser
 * callback URL or from an automatic login request. Each kind runs on its own background worker: it
 * waits for the Windows service to start, calls the login service over IPC, and on success waits
 * until the service state is synced. Both workers share one completion handler, which either shows
 * an error banner or builds the main page and navigates to it. Sign-out can arrive at any point;
 * it cancels the post-login continuation and any silent SSO attempt through token sources guarded
 * by locks. The class also builds the exit confirmation dialogs with their countdowns, the
 * support-tab actions and every localized string the page binds to.
 */
using GalaSoft.MvvmLight.Command;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using AppArguments;
using AppHostContracts;
using BrowserLauncher;
using Info;
using PlainMessages;
using Reporting;
using DorlaTor.Contracts;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.EventReporters;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Misc;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.NamedPipesIpc.Proxies;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Core.WebApiForSmb;
using DorlaTor.Core.WebApiForSmb.Auth0.SilentSso;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Languages;
using DorlaTor.SkinManagement;
using DorlaTor.ViewModel.DependenciesManagers;
using DorlaTor.ViewModel.ExternalModulesWrappers;
using DorlaTor.ViewModel.Wrappers;
using DorlaTor.ViewModel.Wrappers.ExternalModulesWrappers;
using DorlaTor.ViewModel.Wrappers.StaticModulesWrappers;
using DorlaTor.Views;
using ServiceStartupFix;
using ServiceStartupFixes;
using WindowDiagnostics;

namespace DorlaTor.ViewModel
{
    using EventReporting = global::Reporting.EventReporting; // the service's EventReporting namespace would hide the class here
    /// <summary>
    /// Registers itself as the ILoginSvcCallback receiver while a login IPC call is in flight, so
    /// the service can push progress (OnLoginStatusChanged), sign-out and notifications back to the
    /// page.
    /// </summary>
    public class LoginPageVm : SupportViewModelBase, ILoginSvcCallback
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private class ErrCodes
        {
        }

        //#region Members
        private IApplicationWrapper _application;
        /// <summary>
        /// The automatic-login worker. Its busy state is one half of IsLoginInProgress and stops a
        /// second AutoLogin or a browser callback from starting while it runs.
        /// </summary>
        private IBackgroundWorkerWrapper _autoLoginWorker;
        /// <summary>
        /// The browser-callback login worker. It shares LoginWorker_Completed with the auto-login
        /// worker, so both paths end in the same success or failure handling.
        /// </summary>
        private IBackgroundWorkerWrapper _callbackLoginWorker;
        private IApplicationDispatcherWrapper _applicationDispatcher;
        private INavigationServiceWrapper _navigationService;
        private IDorlaTorAppWrapper _dorlaTorApp;
        private IAppCommandsWrapper _appCommands;
        private IVpnService _appContext;
        private ISkinManager _skinManager;
        private IAppServices _applicationServices;
        private IAppContext _applicationInfo;
        private IAuthUrlParserWrapper _authUrlParser;
        private IVpnSvc _vpnSvcClient;
        private IBrowserWrapper _browser;
        private IWhoAmIWrapper _whoAmI;
        private ISilentSsoLoginService _silentSsoLoginService;


        private ExternalDependenciesManager _externalDependenciesManager;
        private StaticDependenciesManager _staticDependenciesManager;
        private InternalDependenciesManager _internalDependenciesManager;



        private string _preSharedKey;
        private int selectedPageIndex;

        /// <summary>
        /// Cancels the one-minute delay that reveals the restart-agent button. It is replaced
        /// whenever the page switches to the progress view (index 1) and cleared when it switches
        /// away.
        /// </summary>
        private CancellationTokenSource restartCheckCts;
        /// <summary>
        /// Created just before ContinueToMain runs. OnSignOut cancels it under loginCtsLock, and
        /// CheckLoginCancelledDueSignOut reads it under the same lock, so a sign-out during
        /// navigation to the main page is seen between steps.
        /// </summary>
        private CancellationTokenSource loginCts;
        private readonly object loginCtsLock = new object();
        /// <summary>
        /// Owned by RunSilentSsoLogin. Each new attempt cancels and disposes the previous source,
        /// and OnSignOut cancels, disposes and nulls it, all under _silentSsoCtsLock.
        /// </summary>
        private CancellationTokenSource _silentSsoCts;
        private readonly object _silentSsoCtsLock = new object();
        /// <summary>
        /// Holds the key fed to the confirmation-code generator when sign-out is disabled by
        /// profile. GetAdminConfirmationCode loads it from the global config only while it is null
        /// or empty.
        /// </summary>
        public string PreSharedKey
        {
            get
            {
                return _preSharedKey;
            }
            set
            {
                if (_preSharedKey == value)
                {
                    return;
                }

                _preSharedKey = value;
                RaisePropertyChanged(nameof(PreSharedKey));
            }
        }

        private bool DisableSignOut
        {
            get => (bool)CurrentProfile?.DisableSignOut;
        }

        public bool IsResetButtonVisible
        {
            // The profile flag hides the button, so its value is inverted. For example,
            // HiddenResetAgentButton true gives false, and a missing value shows the button.
            get => (CurrentProfile?.HiddenResetAgentButton != null) ?
                //If rollback value exists, invert it
                !(bool)CurrentProfile?.HiddenResetAgentButton :
                //If rollback value doesn't exist, default to show button
                true;
        }

        public bool IsRestartAvailableAndResetVisible
        {
            // Combines the profile rule with the one-minute timer. Every setter that changes
            // either part raises a change for this property as well.
            get => IsResetButtonVisible && IsRestartAvailable;
        }



        private string _originalCode;
        /// <summary>
        /// These flag providers are assigned a new ServiceStartupFixer just before the matching
        /// worker starts. The worker blocks on GetFlagAsync and cancels the login when the flag is
        /// false or the provider was never set.
        /// </summary>
        protected IAsyncFlagProvider WinServiceStartupForAutoLogin;
        protected IAsyncFlagProvider WinServiceStartupForCallbackLogin;

        public string OriginalCode
        {
            get => _originalCode;
            set
            {
                if (_originalCode == value)
                {
                    return;
                }

                _originalCode = value;
                RaisePropertyChanged(nameof(OriginalCode));
            }
        }

        public int SelectedPageIndexQuickAccessUI
        {
            get => selectedPageIndex;

            set
            {
                if (selectedPageIndex == value)
                {
                    return;
                }

                RaisePropertyChanged(nameof(SelectedPageIndex));
                RaisePropertyChanged(nameof(SelectedPageIndexQuickAccessUI));
            }
        }
        /// <summary>
        /// Index 0 is the sign-in view and index 1 is the progress view shown during login or
        /// sign-out. Any change first cancels the pending restart-button timer and hides the
        /// button.
        /// </summary>
        public int SelectedPageIndex
        {


            get
            {
                return selectedPageIndex;
            }
            set
            {
                
                 if (selectedPageIndex == value)
                {
                    return;
                }

                restartCheckCts?.Cancel();
                IsRestartAvailable = false;
                RaisePropertyChanged(nameof(IsRestartAvailableAndResetVisible));

                selectedPageIndex = value;
                RaisePropertyChanged(nameof(SelectedPageIndex));
                RaisePropertyChanged(nameof(SelectedPageIndexQuickAccessUI));

                // Entering the progress view arms a fresh 60000 ms delay. When it completes
                // uncancelled the restart button appears. If the page changes before then, Cancel
                // makes Task.Delay throw, so IsRestartAvailable is never set by that stale task.
                if (selectedPageIndex == 1)
                {
                    // As soon as the login page loads, we set a timer to show the restart agent button after 1 minutes
                    var cts = new CancellationTokenSource();
                    Task.Run(async () =>
                    {
                        await Task.Delay(60000, cts.Token);
                        IsRestartAvailable = true;
                        RaisePropertyChanged(nameof(IsRestartAvailableAndResetVisible));
                    }, cts.Token);

                    restartCheckCts = cts;
                }
                else
                {
                    restartCheckCts = null;
                }
            }
        }
         
        private int _selectedTabIndex;

        /// <summary>
        /// Tab 0 is sign-in, 1 is support and 2 is statistics. The statistics page is told whether
        /// it is selected before the change notification goes out.
        /// </summary>
        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set
            {
                if (_selectedTabIndex == value)
                {
                    return;
                }

                _selectedTabIndex = value;
                OnSelectedTabIndexChanged();
                RaisePropertyChanged(nameof(SelectedTabIndex));
            }
        }

        public void OnSelectedTabIndexChanged()
        {
            _appContext.StatisticsPageVm?.SetPageSelected(SelectedTabIndex == 2);
        }

        public void ResetTopNotification()
        {
            // A notification with ResetEnabled set to false, such as the session-expired banner,
            // cannot be dismissed this way. A null or true value lets it be cleared.
            if (TopNotification?.ResetEnabled == false)
            {
                return;
            }
            TopNotification = null;
        }

        private bool _isRestartAvailable;
        public bool IsRestartAvailable
        {
            get => _isRestartAvailable;
            set
            {
                if (_isRestartAvailable == value)
                {
                    return;
                }

                _isRestartAvailable = value;
                RaisePropertyChanged(nameof(IsRestartAvailableAndResetVisible));
                RaisePropertyChanged(nameof(IsRestartAvailable));
            }
        }

        private TopNotification _topNotification;

        public TopNotification TopNotification
        {
            get => _topNotification;
            set
            {
                if (Equals(_topNotification, value))
                {
                    return;
                }

                _topNotification = value;
                RaisePropertyChanged(nameof(TopNotification));
            }
        }

        public bool IsSWGEnabled
        {
            get => _appContext.IsSwgEnabled;
        }
        /// <summary>
        /// True when the current profile has no tenant ID yet (null or empty).
        /// DoWorkWhenSettingsChangedByAppSync re-raises it after settings sync.
        /// </summary>
        public bool IsAfterCleanInstallWithoutTenant
        {
            get => string.IsNullOrEmpty(_appContext.UserProfile.TenantId);
        }

        public bool IsSWGError
        {
            get => _appContext.IsAutoConnectEnabled;
        }

        /// <summary>
        /// Forces bindings to re-read both flags from the shared context after it has changed
        /// elsewhere. The values are not cached here.
        /// </summary>
        public void Update_SWG()
        {


            Logger.Trace($"Update_SWG({IsSWGEnabled})");
            RaisePropertyChanged(nameof(IsSWGEnabled));
            RaisePropertyChanged(nameof(IsSWGError));

        }

        private string _statusText;
        public string StatusText
        {
            get => _statusText;
            set
            {
                if (_statusText == value)
                {
                    return;
                }

                _statusText = value;
                RaisePropertyChanged(nameof(StatusText));
            }
        }


        private bool _isEnterprisePlan;
        public bool IsEnterprisePlan
        {
            get => _isEnterprisePlan;
            set
            {
                if (_isEnterprisePlan == value)
                {
                    return;
                }

                _isEnterprisePlan = value;
                RaisePropertyChanged(nameof(IsEnterprisePlan));
            }
        }

        //#region Commands
        private RelayCommand _loginCommand;
        public RelayCommand LoginCommand
        {
            get => _loginCommand;
            private set => _loginCommand = value;
        }

        private RelayCommand _clearErrorCommand;
        public RelayCommand ClearErrorCommand
        {
            get => _clearErrorCommand;
            private set => _clearErrorCommand = value;
        }

        private RelayCommand _signUpCommand;
        public RelayCommand SignUpCommand
        {
            get => _signUpCommand;
            private set => _signUpCommand = value;
        }

        private RelayCommand _exitCommand;
        public RelayCommand ExitCommand
        {
            get => _exitCommand;
            set
            {
                if (Equals(_exitCommand, value))
                {
                    return;
                }

                _exitCommand = value;
                RaisePropertyChanged(nameof(ExitCommand));
            }
        }

        private RelayCommand _closeWindowCommand;
        public RelayCommand CloseWindowCommand
        {
            get => _closeWindowCommand;
            set
            {
                if (Equals(_closeWindowCommand, value))
                {
                    return;
                }

                _closeWindowCommand = value;
                RaisePropertyChanged(nameof(CloseWindowCommand));
            }
        }

        private RelayCommand _minimizeCommand;
        public RelayCommand MinimizeCommand
        {
            get => _minimizeCommand;
            set
            {
                if (Equals(_minimizeCommand, value))
                {
                    return;
                }

                _minimizeCommand = value;
                RaisePropertyChanged(nameof(MinimizeCommand));
            }
        }

        private RelayCommand _hideQuickAccessCommand;
        public RelayCommand HideQuickAccessCommand
        {
            get => _hideQuickAccessCommand;
            set
            {
                if (Equals(_hideQuickAccessCommand, value))
                {
                    return;
                }

                _hideQuickAccessCommand = value;
                RaisePropertyChanged(nameof(HideQuickAccessCommand));
            }
        }

        private RelayCommand _restartAgentCommand;
        public RelayCommand RestartAgentCommand
        {
            get => _restartAgentCommand;
            set
            {
                if (Equals(_restartAgentCommand, value))
                {
                    return;
                }

                _restartAgentCommand = value;
                RaisePropertyChanged(nameof(RestartAgentCommand));
            }
        }

        private RelayCommand _userGuidesCommand;
        public RelayCommand UserGuidesCommand
        {
            get => _userGuidesCommand;
            private set
            {
                if (Equals(_userGuidesCommand, value))
                {
                    return;
                }

                _userGuidesCommand = value;
                RaisePropertyChanged(nameof(UserGuidesCommand));
            }
        }

        private RelayCommand _liveChatCommand;
        public RelayCommand LiveChatCommand
        {
            get => _liveChatCommand;
            private set
            {
                if (Equals(_liveChatCommand, value))
                {
                    return;
                }

                _liveChatCommand = value;
                RaisePropertyChanged(nameof(LiveChatCommand));
            }
        }

        private RelayCommand _runTroubleshootingCommand;
        public RelayCommand RunTroubleshootingCommand
        {
            get => _runTroubleshootingCommand;
            private set
            {
                if (Equals(_runTroubleshootingCommand, value))
                {
                    return;
                }

                _runTroubleshootingCommand = value;
                RaisePropertyChanged(nameof(RunTroubleshootingCommand));
            }
        }

        private string _agentVersion;
        public string AgentVersion
        {
            get => _agentVersion;
            set
            {
                if (_agentVersion == value)
                {
                    return;
                }

                _agentVersion = value;
                RaisePropertyChanged(nameof(AgentVersion));
            }
        }

        private bool _isQuickAccess;
        public bool IsQuickAccess
        {
            get => _isQuickAccess;
            set
            {
                if (_isQuickAccess == value)
                {
                    return;
                }

                _isQuickAccess = value;
                RaisePropertyChanged(nameof(IsQuickAccess));
            }
        }

        private RelayCommand _closeQuickAccessWindowCommand;
        public RelayCommand CloseQuickAccessWindowCommand
        {
            get => _closeQuickAccessWindowCommand;
            set
            {
                if (Equals(_closeQuickAccessWindowCommand, value))
                {
                    return;
                }

                _closeQuickAccessWindowCommand = value;
                RaisePropertyChanged(nameof(CloseQuickAccessWindowCommand));
            }
        }

        private RelayCommand _supportQuickAccessCommand;
        public RelayCommand SupportQuickAccessCommand
        {
            get => _supportQuickAccessCommand;
            set
            {
                if (Equals(_supportQuickAccessCommand, value))
                {
                    return;
                }

                _supportQuickAccessCommand = value;
                RaisePropertyChanged(nameof(SupportQuickAccessCommand));
            }
        }

        private UserProfile CurrentProfile => _appContext.UserProfile;

        public bool AlwaysOnOrTrustedNetworkVisible
        {
            get => AlwaysOnEnabled || TrustedNetworkEnabledAndConnected;
        }

        public bool TrustedNetworkBadgeVisible
        {
            get => TrustedNetworkEnabledAndConnected;
        }

        public string TrustedNetworkBadgeText
        {
            get => Resources.TrustedNetworkIsOn;
        }

        public string AlwaysOnShortText
        {
            get => !TrustedNetworkEnabledAndConnected ? Resources.AlwaysOnVPN : Resources.TrustedNetwork;
        }

        private bool _trustedNetworkEnabledAndConnected;
        /// <summary>
        /// The always-on text, badge and visibility properties are all computed from this flag, so
        /// each of them is re-raised when it flips.
        /// </summary>
        public bool TrustedNetworkEnabledAndConnected
        {
            get => _trustedNetworkEnabledAndConnected;
            set
            {
                if (_trustedNetworkEnabledAndConnected == value)
                {
                    return;
                }

                _trustedNetworkEnabledAndConnected = value;
                RaisePropertyChanged(nameof(AlwaysOnOrTrustedNetworkVisible));
                RaisePropertyChanged(nameof(TrustedNetworkBadgeVisible));
                RaisePropertyChanged(nameof(AlwaysOnShortText));
                RaisePropertyChanged(nameof(AlwaysOnEnabled));
                RaisePropertyChanged(nameof(TrustedNetworkEnabledAndConnected));
            }
        }

        private RelayCommand<int> _closeNotificationWindowCommand;
        public RelayCommand<int> CloseNotificationWindowCommand
        {
            get => _closeNotificationWindowCommand;
            set
            {
                if (Equals(CloseNotificationWindowCommand, value))
                {
                    return;
                }

                _closeNotificationWindowCommand = value;
                RaisePropertyChanged(nameof(CloseNotificationWindowCommand));
            }
        }

        public virtual bool AlwaysOnEnabled
        {
            // Trusted-network connection takes priority. With it connected this is false even when
            // the profile enables always-on, which makes AlwaysOnShortText show the
            // trusted-network text.
            get => !TrustedNetworkEnabledAndConnected && (bool)CurrentProfile.AlwaysOnEnabled;
        }

        public bool DpcCheckPerformedForUser => _appContext.DpcCheckPerformedForUser;

        public bool? DpcCheckSucceeded => _appContext.DpcCheckSucceeded;

        private RelayCommand _signInTabCommand;

        public RelayCommand SignInTabCommand
        {
            get => _signInTabCommand;
            private set
            {
                if (Equals(_signInTabCommand, value))
                {
                    return;
                }

                _signInTabCommand = value;
                RaisePropertyChanged(nameof(SignInTabCommand));
            }
        }

        private RelayCommand _supportTabCommand;

        public RelayCommand SupportTabCommand
        {
            get => _supportTabCommand;
            private set
            {
                if (Equals(_supportTabCommand, value))
                {
                    return;
                }

                _supportTabCommand = value;
                RaisePropertyChanged(nameof(SupportTabCommand));
            }
        }

        private RelayCommand _statisticsTabCommand;

        public RelayCommand StatisticsTabCommand
        {
            get => _statisticsTabCommand;
            private set
            {
                if (Equals(_statisticsTabCommand, value))
                {
                    return;
                }

                _statisticsTabCommand = value;
                RaisePropertyChanged(nameof(StatisticsTabCommand));
            }
        }

        // Localization
        public string AlwaysOnText => Resources.SecureInternetAccess;

        public string AlwaysOnTooltipText => Resources.HarmonySASEProtecting;

        public string Settings_SetByAdmin => Resources.Settings_SetByAdmin;

        public string Settings_SetByAdminTooltip => Resources.Settings_SetByAdminTooltip;

        public string Settings_AlwaysOnVPN => Resources.Settings_AlwaysOnVPN;

        public string Settings_AlwaysOnVPNTooltip => Resources.Settings_AlwaysOnVPNTooltip;

        public string Settings_AutoWiFiSecurity => Resources.Settings_AutoWiFiSecurity;

        public string Settings_AutoWiFiSecurityTooltip => Resources.Settings_AutoWiFiSecurityTooltip;

        public string Settings_Select => Resources.Settings_Select;

        public string Settings_Selected => Resources.Settings_Selected;

        public string Settings_AlternateRoute => Resources.Settings_AlternateRoute;

        public string MainWindow_Home => Resources.MainWindow_Home;

        public string MainWindow_Networks => Resources.MainWindow_Networks;

        public string MainWindow_Support => Resources.MainWindow_Support;

        public string MainWindow_Statistics => Resources.MainWindow_Statistics;

        public string MainWindow_Quit => Resources.MainWindow_Quit;

        public string VPNState_ConnectedTo => Resources.VPNState_ConnectedTo;

        public string VPNState_DisconnectingFrom => Resources.VPNState_DisconnectingFrom;

        public string VPNState_Disconnected => Resources.VPNState_Disconnected;

        public string VPNState_ConnectingTo => Resources.VPNState_ConnectingTo;

        public string VPNState_ReconnectingTo => Resources.VPNState_ReconnectingTo;

        public string Confirmation_Quit => Resources.Confirmation_Quit;

        public string Confirmation_SignOut => Resources.Confirmation_SignOut;

        public string Confirmation_Uninstall => Resources.Confirmation_Uninstall;

        public string Confirmation_HeaderText => Resources.Confirmation_HeaderText;

        public string Confirmation_EnterCode => Resources.Confirmation_EnterCode;

        public string Confirmation_IncorrectCode => Resources.Confirmation_IncorrectCode;

        public string Confirmation_Cancel => Resources.Confirmation_Cancel;

        public string OnBoardingLogin_SignIn => Resources.OnBoardingLogin_SignIn;

        public string OnBoardingLogin_SignUp => Resources.OnBoardingLogin_SignUp;

        public string OnBoardingLogin_DontHaveAccount => Resources.OnBoardingLogin_DontHaveAccount;

        public string OnBoardingLogin_Title => Resources.OnBoardingLogin_Title;

        public string OnBoardingLogin_Content => Resources.OnBoardingLogin_Content;

        public string PrivateAccess_SignInButton => Resources.PrivateAccess_ButtonContent;

        public string PrivateAccess_Title => Resources.PrivateAccess_Title;

        public string PrivateAccess_Content => Resources.PrivateAccess_Content;

        public string LoginPage_Support => Resources.Support;

        public string QuickAccess_SecureInternetAccess => Resources.QuickAccess_SecureInternetAccess;

        public string QuickAccess_Status_Title => Resources.QuickAccess_Status_Title;

        public string QuickAccess_Status_Healthy => Resources.QuickAccess_Status_Healthy;

        public string QuickAccess_Status_AtRisk => Resources.QuickAccess_Status_AtRisk;

        public string QuickAccess_Status_Inactive => Resources.QuickAccess_Status_Inactive;

        public string QuickAccess_Status_On => Resources.QuickAccess_Status_On;

        public string QuickAccess_Status_Off => Resources.QuickAccess_Status_Off;

        public string Login_SomethingWrong_Title => Resources.Login_SomethingWrong_Title;

        public string Login_CantConnect_Text => Resources.Login_CantConnect_Text;

        public string SignInButtonContent => Resources.SignInButton;

        /// <summary>
        /// Copies the needed services out of the three dependency managers into fields, then runs
        /// Init. The managers themselves are kept because ContinueToMain passes them on to the new
        /// MainPageVm.
        /// </summary>
        public LoginPageVm(ExternalDependenciesManager externalDependenciesManager, StaticDependenciesManager staticDependenciesManager, InternalDependenciesManager internalDependenciesManager)
            : base(externalDependenciesManager.Application, internalDependenciesManager)
        {
            _externalDependenciesManager = externalDependenciesManager;
            _staticDependenciesManager = staticDependenciesManager;
            _internalDependenciesManager = internalDependenciesManager;
            _application = externalDependenciesManager.Application;
            _applicationDispatcher = externalDependenciesManager.ApplicationDispatcher;
            _navigationService = externalDependenciesManager.NavigationService;
            _authUrlParser = externalDependenciesManager.AuthUrlParser;
            // Each login path gets its own worker, so a callback login and an automatic login can
            // be told apart by their IsBusy state.
            _autoLoginWorker = externalDependenciesManager.BackgroundWorker.Create(true);
            _callbackLoginWorker = externalDependenciesManager.BackgroundWorker.Create(true);
            _dorlaTorApp = staticDependenciesManager.DorlaTorApp;
            _appCommands = staticDependenciesManager.AppCommands;
            _browser = staticDependenciesManager.Browser;
            _whoAmI = staticDependenciesManager.WhoAmI;
            _appContext = internalDependenciesManager.AppContext;
            _skinManager = internalDependenciesManager.SkinManager;
            _applicationServices = internalDependenciesManager.ApplicationServices;
            _applicationInfo = internalDependenciesManager.ApplicationInfo;
            _vpnSvcClient = internalDependenciesManager.VpnSvc;
            _silentSsoLoginService = internalDependenciesManager.SilentSsoLoginService;
            Init();
        }

        protected virtual void Init()
        {
            // Subscribes for the first page load. NavigationService_LoadCompleted unsubscribes
            // itself after handling its own page, and EnableNavigationEvent subscribes it again
            // for a later reload.
            _navigationService.LoadCompleted += NavigationService_LoadCompleted;

            _autoLoginWorker.DoWork += AutoLoginWorker_DoWork;
            _autoLoginWorker.RunWorkerCompleted += LoginWorker_Completed;

            _callbackLoginWorker.DoWork += CallbackLoginWorker_DoWork;
            _callbackLoginWorker.RunWorkerCompleted += LoginWorker_Completed;

            LoginCommand = new RelayCommand(LoginImpl);
            ClearErrorCommand = new RelayCommand(ClearErrorImpl);
            SignUpCommand = new RelayCommand(SignUpCommandImpl);
            ExitCommand = new RelayCommand(OpenExitWindowImpl);
            // Hides the window before closing it. Without a main window the request is only
            // logged.
            CloseWindowCommand = new RelayCommand(() =>
            {
                var w = _application.MainWindow;
                if (w is null)
                {
                    Logger.Info("Close requested with no main window; ignoring.");
                    return;
                }
                Logger.Info($"User requested closing the main window from the login page. {WindowStateReader.DescribeWindowState()}");
                w.Hide();
                w.Close();
            });
            MinimizeCommand = new RelayCommand(() =>
            {
                var w = _application.MainWindow;
                if (w is null)
                {
                    Logger.Info("Minimize requested with no main window; ignoring.");
                    return;
                }
                w.WindowState = WindowState.Minimized;
            });
            HideQuickAccessCommand = new RelayCommand(() => { _appCommands.HideOnboardingWindow(); });
            CloseQuickAccessWindowCommand = new RelayCommand(CloseQuickAccessWindowImpl);
            // Switches to the support tab first, then closes the quick-access window and shows the
            // main window, so the main window opens on support.
            SupportQuickAccessCommand = new RelayCommand(() =>
            {
                SelectedTabIndex = 1;
                CloseQuickAccessWindowImpl();
            });

            CloseNotificationWindowCommand = new RelayCommand<int>((index) => { _appCommands.CloseNotificationWindow(index); });

            // Hides the button at once so it cannot be pressed twice. The reset event is awaited
            // before the restart so it is sent before the agent goes down.
            RestartAgentCommand = new RelayCommand(
                async () =>
                {
                    _appCommands.HideOnboardingWindow();
                    IsRestartAvailable = false;
                    RaisePropertyChanged(nameof(IsRestartAvailableAndResetVisible));

                    await EventReporting.ReportEventAsync(ReportingEvent.BuildResetFromMainTabEvent(), true);

                    _applicationServices.RestartAgent();
                });

            InitSupportTab();
            InitSignInTab();

            SelectedPageIndex = 0;

            AgentVersion = _dorlaTorApp.CurrentVersion;
            // Enterprise is detected by the substring "enterprise" in the plan id; a null
            // plan id means not enterprise.
            IsEnterprisePlan =
                _appContext?.PlanId != null &&
                _appContext.PlanId.Contains("enterprise");

            // Both timers tick once per second and count down the value the code-confirmation
            // dialogs return through RetriesCounter. Each stops itself at zero.
            _LogoutTimer = new System.Timers.Timer(1000) { };
            _LogoutTimer.Elapsed += __LogoutTimer_Elapsed;
            _quiteTimer = new System.Timers.Timer(1000) { };
            _quiteTimer.Elapsed += __quiteTimer_Elapsed;
        }

        /// <summary>
        /// The reset-button and tenant properties are computed from the profile on each read. After
        /// app sync changes the profile, re-raising them makes bindings pick up the new values.
        /// </summary>
        public void DoWorkWhenSettingsChangedByAppSync()
        {
            RaisePropertyChanged(nameof(IsResetButtonVisible));
            RaisePropertyChanged(nameof(IsRestartAvailableAndResetVisible));
            RaisePropertyChanged(nameof(IsAfterCleanInstallWithoutTenant));
        }

        /// <summary>
        /// The Resources getters read the thread culture each time they are called. Setting the
        /// culture and then raising every localized property makes bound text switch language
        /// without rebuilding the view.
        /// </summary>
        public void ChangeLanguage(string cultureCode)
        {
            DorlaTor.Languages.LanguageManager.SetThreadCulture(cultureCode);

            RaisePropertyChanged(nameof(AlwaysOnShortText));
            RaisePropertyChanged(nameof(AlwaysOnText));
            RaisePropertyChanged(nameof(AlwaysOnTooltipText));
            RaisePropertyChanged(nameof(TrustedNetworkBadgeText));
            RaisePropertyChanged(nameof(Settings_SetByAdmin));
            RaisePropertyChanged(nameof(Settings_SetByAdminTooltip));
            RaisePropertyChanged(nameof(Settings_AlwaysOnVPN));
            RaisePropertyChanged(nameof(Settings_AlwaysOnVPNTooltip));
            RaisePropertyChanged(nameof(Settings_AutoWiFiSecurity));
            RaisePropertyChanged(nameof(Settings_AutoWiFiSecurityTooltip));
            RaisePropertyChanged(nameof(Settings_Select));
            RaisePropertyChanged(nameof(Settings_Selected));
            RaisePropertyChanged(nameof(Settings_AlternateRoute));
            RaisePropertyChanged(nameof(MainWindow_Home));
            RaisePropertyChanged(nameof(MainWindow_Networks));
            RaisePropertyChanged(nameof(MainWindow_Support));
            RaisePropertyChanged(nameof(MainWindow_Statistics));
            RaisePropertyChanged(nameof(MainWindow_Quit));
            RaisePropertyChanged(nameof(VPNState_ConnectedTo));
            RaisePropertyChanged(nameof(VPNState_DisconnectingFrom));
            RaisePropertyChanged(nameof(VPNState_Disconnected));
            RaisePropertyChanged(nameof(VPNState_ConnectingTo));
            RaisePropertyChanged(nameof(VPNState_ReconnectingTo));
            RaisePropertyChanged(nameof(Confirmation_Quit));
            RaisePropertyChanged(nameof(Confirmation_SignOut));
            RaisePropertyChanged(nameof(Confirmation_Uninstall));
            RaisePropertyChanged(nameof(Confirmation_HeaderText));
            RaisePropertyChanged(nameof(Confirmation_EnterCode));
            RaisePropertyChanged(nameof(Confirmation_IncorrectCode));
            RaisePropertyChanged(nameof(Confirmation_Cancel));
            RaisePropertyChanged(nameof(OnBoardingLogin_SignIn));
            RaisePropertyChanged(nameof(OnBoardingLogin_SignUp));
            RaisePropertyChanged(nameof(OnBoardingLogin_DontHaveAccount));
            RaisePropertyChanged(nameof(OnBoardingLogin_Title));
            RaisePropertyChanged(nameof(OnBoardingLogin_Content));
            RaisePropertyChanged(nameof(PrivateAccess_SignInButton));
            RaisePropertyChanged(nameof(PrivateAccess_Title));
            RaisePropertyChanged(nameof(PrivateAccess_Content));
            RaisePropertyChanged(nameof(LoginPage_Support));
            RaisePropertyChanged(nameof(QuickAccess_SecureInternetAccess));
            RaisePropertyChanged(nameof(QuickAccess_Status_Title));
            RaisePropertyChanged(nameof(QuickAccess_Status_Healthy));
            RaisePropertyChanged(nameof(QuickAccess_Status_AtRisk));
            RaisePropertyChanged(nameof(QuickAccess_Status_Inactive));
            RaisePropertyChanged(nameof(QuickAccess_Status_On));
            RaisePropertyChanged(nameof(QuickAccess_Status_Off));
            RaisePropertyChanged(nameof(Login_SomethingWrong_Title));
            RaisePropertyChanged(nameof(Login_CantConnect_Text));
            RaisePropertyChanged(nameof(SignInButtonContent));
        }

        /// <summary>
        /// Runs on a timer thread once a second. For example, 30 left becomes 29, and so on until
        /// it reaches 0, when the timer stops. The clamp keeps the stored value from going below
        /// zero if a tick arrives late.
        /// </summary>
        private void __quiteTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _quiteTimerSecLeft--;
            if (_quiteTimerSecLeft <= 0)
            {
                _quiteTimer.Stop();
                _quiteTimerSecLeft = 0; // No negative values
            }
        }

        private void __LogoutTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _LogoutTimerSecLeft--;
            if (_LogoutTimerSecLeft <= 0)
            {
                _LogoutTimer.Stop();
                _LogoutTimerSecLeft = 0; // No negative values
            }
        }

        private System.Timers.Timer _quiteTimer;

        private System.Timers.Timer _LogoutTimer;

        private int _quiteTimerSecLeft;

        private int _LogoutTimerSecLeft;
        //#endregion

        //#region Command implementations

        private void CloseQuickAccessWindowImpl()
        {
            // Closes the onboarding window and clears quick-access mode before showing the main
            // window. OpenConfirmationWindow uses IsQuickAccess to decide whether dialogs attach
            // to the main window.
            _appCommands.CloseOnboardingWindow();
            IsQuickAccess = false;
            _appCommands.ShowMainWindow();
        }

        private void OpenExitWindowImpl()
        {
            // Passes whether the main window is active, so the code dialog is owned by the main
            // window only when it is in front.
            OpenExitWindow(new ConfirmationCodeService(), new ConfirmationDialogWindowWrapper(), new CodeConfirmationWindowWrapper(), _application.MainWindow.IsActive);
        }

        /// <summary>
        /// Chooses among three exit dialogs. When the profile disables sign-out, it shows an admin
        /// code computed from key, tenant and user. Otherwise, when always-on is enabled and no
        /// trusted network is connected, it shows a random code the user must retype. In all other
        /// cases it shows a plain confirmation. The dialog's result is returned.
        /// </summary>
        public bool
        OpenExitWindow(IConfirmationCodeService confirmationCodeService, IConfirmationDialogWindowWrapper confirmationWindow, ICodeConfirmationWindowWrapper codeConfirmationWindow, bool isWindowActive)
        {
            if (DisableSignOut)
            {
                OriginalCode = GetAdminConfirmationCode(confirmationCodeService);

                // The generated code is compared with the digits of
                // ConfirmationCodeService.codeValidationErrorTryAgin, joined with nothing between
                // them. A match makes the dialog show the code-validation error message instead of
                // the incorrect-code message.
                var CodeformattedString = OriginalCode == (string.Join(",", ConfirmationCodeService.codeValidationErrorTryAgin.Select(p => p.ToString()).ToArray()).Replace(",", string.Empty));
                return OpenConfirmationWindowWithCode(codeConfirmationWindow, ConfirmationDialogVm.ConfirmationDialogType.ExitWithCode, _skinManager.ExitWindowCodeTitle, OriginalCode, CodeformattedString, isWindowActive, Languages.Resources.NeedCodeToQuit);
            }
            else if ((bool)CurrentProfile.AlwaysOnEnabled && !TrustedNetworkEnabledAndConnected)
            {
                // GetInt32 excludes its upper bound, so the code is always six digits, from 100000
                // to 999998.
                OriginalCode = System.Security.Cryptography.RandomNumberGenerator.GetInt32(100000, 999999).ToString();
                return OpenConfirmationWindowWithCode(codeConfirmationWindow, ConfirmationDialogVm.ConfirmationDialogType.ExitWithCode, _skinManager.ExitWindowCodeTitle, OriginalCode, false, isWindowActive, Languages.Resources.NeedCodeToQuitAlwaysOn);
            }

            return OpenConfirmationWindow(confirmationWindow, ConfirmationDialogVm.ConfirmationDialogType.Exit, _skinManager.ExitWindowTitle, _skinManager.ExitWindowText);
        }

        /// <summary>
        /// Fetches the preshared key when none is held, then concatenates the generated values. For
        /// example, values 4, 0, 7 become "4,0,7" and then "407".
        /// </summary>
        private string GetAdminConfirmationCode(IConfirmationCodeService confirmationCodeService)
        {
            if (string.IsNullOrEmpty(PreSharedKey))
            {
                CallOnMainThread(SetPresharedKeyToGlobalConfigValue);
            }

            var generatedCodeValues = confirmationCodeService
                .GenerateCode(PreSharedKey, CurrentProfile.TenantId, CurrentProfile.UserID);
            var stringCode = string.Join(",", generatedCodeValues.Select(p => p.ToString()).ToArray());
            return stringCode.Replace(",", string.Empty);
        }


        /// <summary>
        /// Runs the async config request on the thread pool and blocks the caller until it
        /// finishes. A null config leaves PreSharedKey unchanged.
        /// </summary>
        protected void SetPresharedKeyToGlobalConfigValue()
        {
            Task.Run(async () =>
            {
                GlobalConfig globalConfig = await _applicationServices.GetGlobalConfig();
                if (globalConfig != null)
                {
                    PreSharedKey = globalConfig.TrueAlwaysOnConfirmationPresharedKey;
                }
            }).GetAwaiter().GetResult();
        }

        private void InitSupportTab()
        {
            UserGuidesCommand = new RelayCommand(OpenUserGuides);
            LiveChatCommand = new RelayCommand(OpenLiveChat);
            RunTroubleshootingCommand = new RelayCommand(RunTroubleshooting);
        }

        private void InitSignInTab()
        {
            SignInTabCommand = new RelayCommand(() =>
            {
                SelectedTabIndex = 0;
            });

            SupportTabCommand = new RelayCommand(() =>
            {
                SelectedTabIndex = 1;
            });

            StatisticsTabCommand = new RelayCommand(() =>
            {
                SelectedTabIndex = 2;
            });
        }

        /// <summary>
        /// Reports the event without waiting for it, then opens the configured knowledge-base URL.
        /// When the config or its URL is missing, it falls back to a built-in default address.
        /// </summary>
        private void OpenUserGuides()
        {
            EventReporting.ReportEventAsync(
                ReportingEvent.BuildEvent("Knowledge Base", "support|user_guides|enter"), false);

            string url = WebApi.AppConfig?.KnowledgeBaseUrl;

            if (string.IsNullOrEmpty(url))
            {
                url = "https://docs.example/admin-guide/Default.htm";
            }

            _browser.OpenUrl(url);
        }

        /// <summary>
        /// Does nothing more than report the event when no live-chat URL is configured. Otherwise
        /// the URL gets a query with the app version and the OS platform prefix joined to the OS
        /// version, for example "?version=&lt;app version&gt;&amp;os_version=&lt;prefix&gt;_&lt;os
        /// version&gt;".
        /// </summary>
        private void OpenLiveChat()
        {
            EventReporting.ReportEventAsync(
                ReportingEvent.BuildEvent("Chat", "support|chat|start"), false);

            var url = WebApi.AppConfig?.LiveChatUrl;

            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            // if email is not defined, check userName
            var userName = CurrentProfile.UserName;
            var email = _appContext.UserState?.Email ?? userName;

            var tenantId = CurrentProfile.TenantId;

            var AppVersion = _applicationInfo.CurrentAppVersion.ToString();
            var OsVersion = Environment.OSVersion.Version;

            var AuthMethod = _appContext.PlanId;

            url += $"?version={AppVersion}&os_version={Utils.OsPlatformPrefix}_{OsVersion}";



            _browser.OpenUrl(url);
        }

        /// <summary>
        /// Shows the troubleshooting dialog modally over the main window. A false result by itself
        /// is not treated as a failure; the error banner appears only when the window also recorded
        /// an Error.
        /// </summary>
        private void RunTroubleshooting()
        {
            EventReporting.ReportEventAsync(
                ReportingEvent.BuildEvent("Logs", "support|support|run_troubleshooting_start"), false);

            var win = new TroubleshootingWindow
            {
                Owner = _application.MainWindow
            };

            var result = win.ShowDialog();
            if (result == false && win.Error != null)
            {
                ShowTroubleshootingError();
            }
        }

        public void ShowTroubleshootingError()
        {
            // The banner's main command re-runs troubleshooting. Its second link carries a mailto:
            // address built from the skin's support email.
            TopNotification = new TopNotification
            {
                Title = Resources.TroubleshootingStopped,
                Command = RunTroubleshootingCommand,
                CommandTitle = Resources.TryAgain,
                MessagePt1 = Resources.Data_Collection_Failed_Message,
                Link2Text = Resources.SupportTeamHelpLink,
                CommandParam2 = "mailto:" + _skinManager.SupportEmail,
                ResetCommand = new RelayCommand(ResetTopNotification)
            };
        }

        /// <summary>
        /// Attaches the dialog to the main window only when the page is not in quick-access mode
        /// and that window exists and is active. Otherwise the dialog is made topmost and centred
        /// on screen so it stays visible. A dialog closed without a result counts as false.
        /// </summary>
        private bool OpenConfirmationWindow(IConfirmationDialogWindowWrapper confirmationWindow, ConfirmationDialogVm.ConfirmationDialogType dialogType, string title, string text)
        {
            if (!IsQuickAccess && _application.MainWindow != null && _application.MainWindow.IsActive)
            {
                confirmationWindow.Owner = _application.MainWindow;
                confirmationWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                confirmationWindow.Topmost = true;
                confirmationWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            confirmationWindow.DialogType = dialogType;
            confirmationWindow.HeaderText = title;
            confirmationWindow.BodyText = text;

            return confirmationWindow.ShowDialog() ?? default(bool);
        }

        /// <summary>
        /// The dialog receives the remaining countdown for its type, and the local counter is
        /// zeroed while it is open, so the timer tick has nothing to decrement. After the dialog
        /// closes, any remaining value is stored and the timer restarts. For example, the dialog
        /// returns 20, then 20 further ticks bring it to 0. Only ExitWithCode and LogoutWithCode
        /// dialogs take part.
        /// </summary>
        private bool OpenConfirmationWindowWithCode(ICodeConfirmationWindowWrapper confirmationWindow, ConfirmationDialogVm.ConfirmationDialogType dialogType, string title, string code,
        bool ValidatinError, bool isWindowActive, string body = "")
        {
            if (!IsQuickAccess && isWindowActive)
            {
                confirmationWindow.Owner = _application.MainWindow;
                confirmationWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                confirmationWindow.Topmost = true;
                confirmationWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            confirmationWindow.DialogType = dialogType;
            confirmationWindow.HeaderText = title;
            confirmationWindow.BodyText = body;
            // The code text is shown only for the always-on path. On the admin-code path
            // (DisableSignOut) the user must obtain the code elsewhere.
            confirmationWindow.ShowCode(!DisableSignOut);
            confirmationWindow.OriginalCode = code;
            if (ValidatinError)
            {
                confirmationWindow.SetErrorMsg(Resources.CodeValidationError, ValidatinError);
            }
            else
            {
                confirmationWindow.SetErrorMsg(Resources.IncorrectCode, ValidatinError);
            }

            // Pass what's left to the new window and reset the internal one to 0

            if (dialogType == ConfirmationDialogVm.ConfirmationDialogType.ExitWithCode)
            {
                confirmationWindow.RetriesCounter = _quiteTimerSecLeft;
                _quiteTimerSecLeft = 0;
            }
            else if (dialogType == ConfirmationDialogVm.ConfirmationDialogType.LogoutWithCode)
            {
                confirmationWindow.RetriesCounter = _LogoutTimerSecLeft;
                _LogoutTimerSecLeft = 0;
            }



            var ClickIsYes = confirmationWindow.ShowDialog() ?? default(bool);

            var getNumberOfretriesLeft = confirmationWindow.RetriesCounter;

            if (getNumberOfretriesLeft > 0)
            {
                if (dialogType == ConfirmationDialogVm.ConfirmationDialogType.ExitWithCode)
                {
                    _quiteTimerSecLeft = getNumberOfretriesLeft; //Let's save it for future use and start the timer.
                    _quiteTimer.Start();
                    return ClickIsYes;
                }
                else if (dialogType == ConfirmationDialogVm.ConfirmationDialogType.LogoutWithCode)
                {
                    _LogoutTimerSecLeft = getNumberOfretriesLeft; //Let's save it for future use and start the timer.
                    _LogoutTimer.Start();
                }
            }
            return ClickIsYes;
        }
        //#endregion

        //#region Session management

        private bool IsLoginInProgress
        {
            // True while either worker is running. NavigationService_LoadCompleted uses it to
            // reopen the progress view when the page reloads mid-login.
            get => (_autoLoginWorker?.IsBusy ?? false) || (_callbackLoginWorker?.IsBusy ?? false);
        }

        internal void EnableNavigationEvent()
        {
            _navigationService.LoadCompleted += NavigationService_LoadCompleted;
        }

        /// <summary>
        /// Called when login page is loaded or reloaded.
        /// Proceeds with login (if required)
        /// </summary>
        private void NavigationService_LoadCompleted(object sender, NavigationEventArgs e)
        {
            // make sure that it's our, not some other's page
            object dataContext = (e.Content as Page)?.DataContext;
            if (this != dataContext)
            {
                return;
            }

            // Unhooks immediately so later navigations do not re-run the parameters.
            // EnableNavigationEvent must be called before the next reload that should be handled.
            _navigationService.LoadCompleted -= NavigationService_LoadCompleted;
            SelectedPageIndex = IsLoginInProgress ? 1 : 0;

            // A navigation without extra data gets default parameters, which then fall through
            // every branch below. In that case only the disconnected signal and the kill-switch
            // flag are set.
            WorkspaceSelectionPageParams param = e.ExtraData as WorkspaceSelectionPageParams ?? new WorkspaceSelectionPageParams();

            ProcessNavigationParams(param);
        }

        /// <summary>
        /// The parameters are checked in a fixed order, and the first match wins: callback URL,
        /// then sign-out progress, then notification, then auto-login. For example, a callback URL
        /// together with PerformAutoLogin runs only the callback login, although the kill-switch
        /// flag is still set from PerformAutoLogin.
        /// </summary>
        protected void ProcessNavigationParams(WorkspaceSelectionPageParams param)
        {
            _appContext.DisconnectedSignal.Set();
            _appContext.IsKillSwitchEnabled = param.PerformAutoLogin;

            if (!string.IsNullOrEmpty(param.CallbackUrl))
            {
                SelectedPageIndex = 1;
                CallbackReceived(param.CallbackUrl);
                return;
            }

            if (param.ShowSignoutProgress)
            {
                OnSignOutStart();
                return;
            }

            if (param.Notification != null)
            {
                SelectedPageIndex = 0;
                bool showSupportLink = ShouldShowSupportLink(param.Notification);
                SetError(param.Notification.Title, param.Notification.Message, showSupportLink);
                return;
            }

            if (param.PerformAutoLogin)
            {
                AutoLogin();
            }
        }
        //#endregion

        //#region Login


        private void LoginImpl()
        {
            // A user-started sign-in clears any banner and turns off the kill-switch flag, so
            // ContinueToMain later shows the main window instead of hiding the quick-access
            // window. The result comes back later as a callback URL through CallbackReceived.
            ClearErrorImpl();
            _appContext.IsKillSwitchEnabled = false;

            EventReporting.ReportEventAsync(
                ReportingEventV2.BuildLoginP81WebClientLoginStartEvent(DateTime.UtcNow), false);
            EventReporting.ReportEventAsync(
                ReportingEvent.BuildEvent("Sign In", "workspace|launch"), false);

            Logger.Info("User initiated sign-in, opening authentication in browser.");

            BrowserLink.OpenUrl(SmbWebApiAuth.BuildAuthUrlFromCurrentEnvironment(Constants.CurrentSchema));
        }


        private void SignUpCommandImpl()
        {
            _browser.OpenUrl(SmbWebApiAuth.BuildSignupUrl());
        }

        //#endregion

        //#region Worker Threads

        private void AutoLogin()
        {
            // The disconnected signal is reset before the busy check, so it is reset even when an
            // auto-login is already running. It is set again when that login ends.
            _appContext.DisconnectedSignal.Reset();

            if (_autoLoginWorker.IsBusy)
            {
                return;
            }

            SelectedPageIndex = 1;
            ClearErrorImpl();
            // The fixer reports service-startup progress into StatusText and problems as a top
            // notification. Its flag is awaited inside the worker.
            WinServiceStartupForAutoLogin = new ServiceStartupFixer((s) => { StatusText = s; }, (notification) => { TopNotification = notification; });
            _autoLoginWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Called with the browser redirect URL. It is ignored while either worker is busy or a
        /// user is already signed in, so duplicate callbacks cannot start a second login.
        /// </summary>
        public void CallbackReceived(string data)
        {
            if (_callbackLoginWorker.IsBusy || _autoLoginWorker.IsBusy || _appContext.IsUserSignedIn)
            {
                Logger.Info("Ignoring callback - login already in progress or user is already signed in");
                return;
            }

            EventReporting.ReportEventAsync(
                ReportingEventV2.BuildLoginP81WebClientLoginEndEvent(DateTime.UtcNow), false);

            WinServiceStartupForCallbackLogin = new ServiceStartupFixer((s) => { StatusText = s; }, (notification) => { TopNotification = notification; });
            _callbackLoginWorker.RunWorkerAsync(data);
        }

        public void OnSignOutStart()
        {
            SelectedPageIndex = 1;
        }

        protected void CallbackLoginWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on the worker thread, so the page and notification updates here happen off the
            // UI thread. The one-second pause comes before any parsing.
            Thread.Sleep(1000);
            SelectedPageIndex = 1;
            ClearErrorImpl();

            string data = e.Argument.ToString();

            var args = _authUrlParser.ParseAndValidate(data);

            // The callback's host may move the app to another environment. When ShouldAdopt
            // agrees, the local configuration and the service (over IPC) are both switched to that
            // host before login.
            var urlHost = new Uri(data).Host;
            if (ChinaCallbackEnvironmentGate.ShouldAdopt(urlHost, ConfigurationManager.CurrentEnvironment))
            {
                ConfigurationManager.UpdateEnvironment(urlHost);
                new SvcClientFactory(_applicationServices.IpcCallInvoker)
                    .Create<ISvcToUiHub>().UpdateEnvironment(urlHost);
            }

            bool isStartSuccess = false;
            if (WinServiceStartupForCallbackLogin != null)
            {
                isStartSuccess = WinServiceStartupForCallbackLogin.GetFlagAsync().GetAwaiter().GetResult();
            }
            if (!isStartSuccess)
            {
                e.Cancel = true;
                return;
            }

            // The existing connection is dropped only after the service has confirmed startup, so
            // a failed startup leaves it untouched.
            _appContext.Disconnect();

            string idToken = args.Get("id_token");
            string tokenType = args.Get("tokenType");

            int clientPid = Process.GetCurrentProcess().Id;
            var loginProcedure = new LoginSvcClient(_applicationServices.IpcCallInvoker);

            // Subscription must come before the login call so progress callbacks during login
            // reach OnLoginStatusChanged. It is removed after the result is read.
            _applicationServices.IpcCallInvoker.Subscribe(typeof(ILoginSvcCallback), this);

            System.Threading.Tasks.Task<LoginCallResult> loginTask;

            // With no tokenType a plain id-token login is used. "implicitToken" also requires
            // tenant_id. Any other value, or a missing tenant, throws out of DoWork, and
            // LoginWorker_Completed then sees it as an Error.
            if (string.IsNullOrEmpty(tokenType))
            {
                loginTask = loginProcedure.Login(
                                new LoginArgs
                                {
                                    clientPid = clientPid,
                                    idToken = idToken
                                });
            }
            else if (tokenType == "implicitToken")
            {
                string tenantId = args.Get("tenant_id");
                if (string.IsNullOrEmpty(tenantId))
                {
                    throw new Exception("Empty tenant_id on callback with implicitToken");
                }

                loginTask = loginProcedure.LoginWithImplicitToken(
                    new LoginArgs
                    {
                        clientPid = clientPid,
                        idToken = idToken,
                        tenantId = tenantId
                    });
            }
            else
            {
                throw new Exception("Invalid token type on callback: " + tokenType);
            }

            // The window is activated once the login task finishes, whatever its outcome. This
            // runs alongside the blocking read below.
            loginTask.ContinueWith(t =>
            {
                // Regardless of the login result, bring the window to the front
                // fire-and-forget
                BringAppToFront();
            });

            LoginCallResult result;
            try
            {
                // Blocking on Result wraps a service fault in an exception. That is turned into a
                // generic failed result with localized text, so the completion handler always gets
                // a LoginCallResult on this path.
                result = loginTask.Result;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, Resources.Login_Error_Title);
                result = new LoginCallResult
                {
                    LoginSucceeded = false,
                    NewSdpChannelOpened = false,
                    Error = new LoginError
                    {
                        Title = Login_SomethingWrong_Title,
                        Message = Login_CantConnect_Text
                    }
                };
            }

            e.Result = result;

            _applicationServices.IpcCallInvoker.Unsubscribe(typeof(ILoginSvcCallback), this);

            // Only a successful login waits for state sync. Failed results go straight to
            // LoginWorker_Completed through e.Result.
            if (result != null && result.LoginSucceeded)
            {
                SpinUntilStateIsSyncedWithService(result);
            }
        }

        private string GetUserPrincipalName()
        {
            return _whoAmI.GetUserPrincipalName(DorlaTor.Core.Extensions.WhoAmI.WHOAMI_DEFAULT_COMMAND_TIMEOUT);
        }

        /// <summary>
        /// Startup failure, or a cancellation requested before the login call, ends the worker
        /// without a result. When login fails, e.Cancel is set before the first await, so the
        /// worker reports cancellation. The SWG status refresh and any error banner then follow
        /// asynchronously, and the banner is posted to the dispatcher.
        /// </summary>
        protected async void AutoLoginWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            SelectedPageIndex = 1;

            BackgroundWorker worker = (BackgroundWorker)sender;
            if (worker.CancellationPending)
            {
                return;
            }

            bool isStartSuccess = false;
            if (WinServiceStartupForAutoLogin != null)
            {
                isStartSuccess = WinServiceStartupForAutoLogin.GetFlagAsync().GetAwaiter().GetResult();
            }
            if (!isStartSuccess)
            {
                e.Cancel = true;
                return;
            }

            _appContext.Disconnect();

            if (worker.CancellationPending)
            {
                return;
            }

            var loginProcedure = new LoginSvcClient(_applicationServices.IpcCallInvoker);
            _applicationServices.IpcCallInvoker.Subscribe(typeof(ILoginSvcCallback), this);

            int clientPid = Process.GetCurrentProcess().Id;
            // The auto-login request carries the process ID, the principal name from the whoami
            // wrapper (with its default timeout) and the Windows user name.
            var userPrincipalName = GetUserPrincipalName();
            var autoLoginArgs = new AutoLoginArgs
            {
                clientPid = clientPid,
                userPrincipalName = userPrincipalName,
                userName = Environment.UserName
            };
            LoginCallResult result;

            try
            {
                result = loginProcedure.AutoLogin(autoLoginArgs).Result;
                // The service can answer that a silent SSO token is needed. The SSO run then
                // replaces the result with its own login outcome.
                if (result != null && result.RequiresSsoLogin)
                {
                    result = RunSilentSsoLogin(result.SsoClientId, autoLoginArgs, loginProcedure);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, Resources.Login_Error_Title);
                result = new LoginCallResult
                {
                    LoginSucceeded = false,
                    NewSdpChannelOpened = false,
                    Error = new LoginError
                    {
                        Title = Login_SomethingWrong_Title,
                        Message = Login_CantConnect_Text
                    }
                };
            }

            e.Result = result;

            _applicationServices.IpcCallInvoker.Unsubscribe(typeof(ILoginSvcCallback), this);

            if (result != null && result.LoginSucceeded)
            {
                SpinUntilStateIsSyncedWithService(result);
                return;
            }

            e.Cancel = true;

            try
            {
                LoginState loginStatus = await loginProcedure.GetLoginStatus();
                _applicationServices.OnSwgEnabledChanged(new SwgStateAndError { Enabled = loginStatus.SwgEnabled, IsError = false });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to get login status, leaving swg display state = false");
            }

            if (result != null && result.Error != null)
            {
                _ = _applicationDispatcher.InvokeAsync(() => { SetError(result.Error); });
            }
        }

        /// <summary>
        /// Returns the final login result for an SSO-required auto-login. Success passes through
        /// the service's login result. A non-identity-provider user gets a second AutoLogin with
        /// skipSso set. A result carrying an error is returned for the banner. Any other outcome
        /// shows the SSO-failed notification and returns a plain failure. Cancellation also returns
        /// a plain failure and shows nothing.
        /// </summary>
        private LoginCallResult RunSilentSsoLogin(string ssoClientId, AutoLoginArgs autoLoginArgs, LoginSvcClient loginHub)
        {
            Logger.Info("[SilentSSO] Service requested silent SSO login; acquiring an Entra token.");

            StatusText = Resources.Login_SigningIn_Text;

            CancellationToken token;
            // Any earlier SSO attempt is cancelled and disposed before a new source is made, so
            // only the latest attempt can finish. OnSignOut cancels through the same field and
            // lock.
            lock (_silentSsoCtsLock)
            {
                _silentSsoCts?.Cancel();
                _silentSsoCts?.Dispose();
                _silentSsoCts = new CancellationTokenSource();
                token = _silentSsoCts.Token;
            }

            SsoLoginResult ssoResult;
            try
            {
                ssoResult = _silentSsoLoginService.RunAsync(ssoClientId, token).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                Logger.Info("[SilentSSO] Silent SSO login cancelled.");
                return new LoginCallResult { LoginSucceeded = false };
            }

            // A null result or an unlisted outcome falls through to the error and notification
            // checks below.
            switch (ssoResult?.Outcome)
            {
                case SsoLoginOutcome.Success:
                    return ssoResult.LoginResult;
                case SsoLoginOutcome.NotIdpUser:
                    Logger.Info("[SilentSSO] Not an IDP user; re-entering AutoLogin with skipSso.");
                    autoLoginArgs.skipSso = true;
                    return loginHub.AutoLogin(autoLoginArgs).Result;
            }

            if (ssoResult?.LoginResult?.Error != null)
            {
                return ssoResult.LoginResult;
            }

            ShowSsoFailedNotification();
            return new LoginCallResult { LoginSucceeded = false };
        }

        /// <summary>
        /// Wait until service state is synced with app instance.
        /// Because login sequence can be long and contains more than one request to server, this may take a while.
        /// Use spinner to wait without blocking of whole GUI.
        /// </summary>
        /// <param name="loginCallResult"></param>
        private void SpinUntilStateIsSyncedWithService(LoginCallResult loginCallResult)
        {
            // Waits up to 4000 ms for the web API config to be set and, when the service opened a
            // new SDP channel, for the profile to be synced. After the timeout it logs the current
            // flags and then waits with no limit. Idle monitoring starts only once the condition
            // holds.
            if (!SpinWait.SpinUntil(() =>
            {
                return WebApi.AppConfig != null && // It's fully set after service says us to use this UI instance
                       (!loginCallResult.NewSdpChannelOpened            // It's if UI refused to open a new SDP channel because user has no license
                        || IsProfileSyncedWithService());
            }, 4000))
            {
                Logger.Warn("SpinUntilStateIsSyncedWithService is blocking for too long... Suspicious! " +
                    $"webApiConfig:{WebApi.AppConfig != null}, newSdpChannel:{loginCallResult.NewSdpChannelOpened}, profileSyncedWithSdpc:{IsProfileSyncedWithService()}");
                SpinWait.SpinUntil(() => { return WebApi.AppConfig != null && (!loginCallResult.NewSdpChannelOpened || IsProfileSyncedWithService()); });
            }

            WpfApplication.StartIdleMonitoring();
        }

        private bool IsProfileSyncedWithService()
        {
            return _applicationServices.UserProfileAppService.IsSyncedWithService();
        }

        /// <summary>
        /// Posts to the dispatcher without waiting, so the call can be made from a task
        /// continuation. Only a visible main window is activated.
        /// </summary>
        private void BringAppToFront()
        {
            // Using begin invoke and ignoring the result allows this call not to be blocking
            _applicationDispatcher.BeginInvoke(() =>
            {
                Window mainWindow = _application.MainWindow;
                if (mainWindow != null && mainWindow.IsVisible)
                {
                    mainWindow.Activate();
                }
            });
        }

        /// <summary>
        /// Handles a cancelled worker, an exception, a failed result and success, in that order. A
        /// service error in the result shows its banner and then still reaches the LoginSucceeded
        /// check below. A thrown exception gets a generic banner and returns at once. Success
        /// creates a new cancellation source and continues to the main page; a fault there sets the
        /// page back to sign-in with an error.
        /// </summary>
        protected void LoginWorker_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // Cancellation covers failed service startup and auto-login failure. It returns to
                // the sign-in view and releases anyone waiting on the disconnected signal. If a
                // main page already exists, it is torn down.
                if (e.Cancelled)
                {
                    SelectedPageIndex = 0;
                    _appContext.DisconnectedSignal.Set();
                    TearDownStaleMainPageAfterFailedReLogin();
                    return;
                }

                var err = e.Error;
                var result = err == null ? e.Result as LoginCallResult : null;
                if (err != null || result?.Error != null)
                {
                    if (result?.Error != null)
                    {
                        SetError(result.Error);
                    }
                    else if (err != null)
                    {
                        Logger.Error(err, "Login failed:");
                        SetError(Resources.Login_SomethingWrong_Title, Resources.Login_CantConnect_Text);
                        SelectedPageIndex = 0;
                        _appContext.DisconnectedSignal.Set();
                        return;
                    }
                }

                if (result is { LoginSucceeded: false })
                {
                    EventReporting.ReportEventAsync(
                        ReportingEventV2.BuildLoginP81WebClientLoginFailedEvent(
                            DateTime.UtcNow,
                            ErrorExtractor.Get(LoginReportError.unknown)), false);

                    // The jump-list option turns a login failure into an application quit,
                    // skipping the sign-in view.
                    if (JumpListArguments.IsQuitOnLoginFailure())
                    {
                        _appCommands.Quit(false, false);
                        return;
                    }

                    SelectedPageIndex = 0;
                    _appContext.DisconnectedSignal.Set();
                    TearDownStaleMainPageAfterFailedReLogin();
                    if (JumpListArguments.IsQuitOnLoginFailure())
                    {
                        _appCommands.ShowWindow();
                    }
                    return;
                }

                lock (loginCtsLock)
                {
                    loginCts = new CancellationTokenSource();
                }

                // Only a faulted continuation is handled here. It goes back to the UI thread to
                // reset the page and show the generic error.
                ContinueToMain(loginCts.Token).ContinueWith(t =>
                {
                    Logger.Error(t.Exception, "Continuing to the main page failed");
                    CallOnMainThread(() =>
                    {
                        SelectedPageIndex = 0;
                        SetError(Resources.Login_SomethingWrong_Title, Resources.Login_CantConnect_Text);
                    });
                }, TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (ObjectDisposedException ex)
            {
                // Trying to access disposed objects. It happens in rare cases like user clicks Login button on GUI
                // and then reboots PC immediately while service is still processing login request.
                // In such cases we don't need to show any login UI at all.
                Logger.Error(ex, "Unexpected exception after login success (likely due to simultaneous login attempts)");
            }
        }

        /// <summary>
        /// A failed re-login while a main page still exists means a session that has ended. Signing
        /// out internally returns the app to the login page. Without a main page nothing is done.
        /// </summary>
        private void TearDownStaleMainPageAfterFailedReLogin()
        {
            if (_appContext.MainPageVm == null)
            {
                return;
            }

            Logger.Info("[SilentSSO] Mid-session re-login failed - tearing down to the login page");
            _applicationServices.OnSignOutInternal(null);
        }

        protected bool CheckLoginCancelledDueSignOut(CancellationToken token)
        {
            // Uses the same lock as OnSignOut, so a cancel cannot land between the check and
            // clearing loginCts. A cancelled login returns to the sign-in view and drops the
            // source.
            lock (loginCtsLock)
            {
                if (token.IsCancellationRequested)
                {
                    Logger.Info("Cancel login due to logout");
                    // User clicked "sign out" while login ongoing, returning to login
                    SelectedPageIndex = 0;
                    loginCts = null;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Network data is fetched before any UI change. The sign-out check runs twice: after the
        /// fetch and again after the main page model is built, so a sign-out during either await
        /// stops the flow before navigation. The old main page model is unhooked from service
        /// events before it is replaced.
        /// </summary>
        protected async Task ContinueToMain(CancellationToken token)
        {
            VpnNetworks vpnNetworks = await _vpnSvcClient.GetVpnNetworksList();
            var (networkIdToSelect, isAutoLocation) = await _vpnSvcClient.GetBestNetworkId();

            if (CheckLoginCancelledDueSignOut(token)) return;

            Logger.Info("Login succeeded, navigating to the main page.");

            await _applicationDispatcher.BeginInvoke(
                () =>
                {
                    _appContext.MainPageVm?.UnhookServiceEvents();
                    _appContext.MainPageVm = new MainPageVm(vpnNetworks, _externalDependenciesManager, _staticDependenciesManager, _internalDependenciesManager, networkIdToSelect, isAutoLocation);
                });

            if (CheckLoginCancelledDueSignOut(token)) return;

            SendSuccessfullLoginMessage();
            // Marks the user signed in before navigating, which makes any later CallbackReceived
            // ignore duplicate callbacks.
            _appContext.IsUserSignedIn = true;

            _appContext.StatisticsPageVm?.NotifyStateChanged();


            _appContext.DisconnectedSignal.Set();

            await _applicationDispatcher.BeginInvoke(() =>
            {
                _navigationService.Navigate<MainPage>(null);
            });


            restartCheckCts?.Cancel();
            _applicationDispatcher.BeginInvoke(() =>
            {
                TaskbarIconVm ctx = WpfApplication.GetInstance()?.GetTaskbarIconVm();
                if (ctx != null)
                {
                    ctx.IsUserSignedIn = true;
                }

                _appCommands.CloseOnboardingWindow();

                // A login with the kill-switch flag (auto-login) only hides the quick-access
                // window. A user-started login brings the main window forward.
                if (_appContext.IsKillSwitchEnabled)
                {
                    _appCommands.HideQuickAccessWindow();
                }
                else
                {
                    _appCommands.ShowWindow();
                }
            });
        }

        private void SendSuccessfullLoginMessage()
        {
            // The success message is sent on a thread-pool thread, so this method returns without
            // waiting for receivers.
            ThreadPool.QueueUserWorkItem(st =>
            {
                GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new PlainNotice());
            });
        }


        private void ClearErrorImpl()
        {
            TopNotification = null; // remove banner
        }





        /// <summary>
        /// Logs the raw message, maps the license-shortage code to friendly text, and decides the
        /// support link from the error itself before building the banner.
        /// </summary>
        private void SetError(ILoginError loginError)
        {
            Logger.Info("Login failed (more details in service.log): " + loginError.Message);
            var supportLink = ShouldShowSupportLink(loginError);
            SetError(loginError.Title, GetUserFiendlyMessage(loginError.Message), supportLink);
        }
        /// <summary>
        /// Both strings are localized, the app name is substituted, and each gets a final period if
        /// missing. For example, "Login failed" becomes "Login failed.". A message ending in a
        /// period or a CRLF is left as it is. The banner also opens as a notification window even
        /// when the quick-access UI is active.
        /// </summary>
        private void SetError(string errTitle, string errMessage, bool supportLink = true)
        {
            errTitle = GetLocalizedString(errTitle);
            errMessage = SubstituteAppName(GetLocalizedString(errMessage));

            if (errTitle != null && !errTitle.EndsWith("."))
            {
                errTitle += ".";
            }
            if (errMessage != null && !errMessage.EndsWith(".") && !errMessage.EndsWith("\r\n"))
            {
                errMessage += ".";
            }
            TopNotification = new TopNotification
            {
                Title = errTitle,
                MessagePt1 = errMessage,
                Mode = TopNotificationMode.Alert,
                ResetCommand = ClearErrorCommand
            };
            if (supportLink)
            {
                TopNotification.Link2Text = Resources.ContactOurSupportTeam;
                TopNotification.CommandParam2 = "mailto:" + _skinManager.SupportEmail;

                // The shell opens the mailto: parameter, which starts the system's default mail
                // handler.
                TopNotification.Command2 = new RelayCommand<string>(url =>
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true
                    });
                });
            }

            // For device-posture failures, the generic advice to consult the workspace admin is
            // removed and a sentence to contact the workspace admin is appended.
            if (errTitle.Contains(Resources.DevicePostureCheckFailed))
            {
                TopNotification.MessagePt1 = TopNotification?.MessagePt1?.Replace(Resources.ConsultWithWorkspaceAdmin, string.Empty);
                TopNotification.MessagePt1 += " " + Resources.ContactWorkspaceAdmin;
            }

            _appCommands.ShowNotificationWindow(TopNotification, showIfQuickAccessUiActive: true);
        }

        /// <summary>
        /// Session-expiry banners carry a sign-in button wired to LoginCommand. ResetEnabled is
        /// false, so ResetTopNotification leaves them in place.
        /// </summary>
        private void SetSessionExpiredError(string errTitle, string errMessage)
        {
            TopNotification = new TopNotification
            {
                Title = EnsureSentenceEnd(GetLocalizedString(errTitle)),
                MessagePt1 = EnsureSentenceEnd(SubstituteAppName(GetLocalizedString(errMessage))),
                Mode = TopNotificationMode.Expired,
                Command = LoginCommand,
                CommandTitle = Resources.Login,
                ResetEnabled = false
            };

            _appCommands.ShowNotificationWindow(TopNotification, showIfQuickAccessUiActive: true);
        }

        private string SubstituteAppName(string text)
        {
            return text?.Replace("%app_name%", _skinManager.AppDispNameShort);
        }

        /// <summary>
        /// Unlike SetError, this also accepts "!" and "?" as sentence ends. For example, "Expired?"
        /// stays as it is and "Expired" becomes "Expired.". A null value is returned as null.
        /// </summary>
        private static string EnsureSentenceEnd(string text)
        {
            if (text == null
                || text.EndsWith("\r\n")
                || text.EndsWith(".")
                || text.EndsWith("!")
                || text.EndsWith("?"))
            {
                return text;
            }

            return text + ".";
        }

        /// <summary>
        /// Offers a manual sign-in through LoginCommand when silent SSO could not finish. The
        /// window is shown through the UI thread because this is called from the auto-login worker.
        /// </summary>
        public void ShowSsoFailedNotification()
        {
            Logger.Info("[SilentSSO] Showing SSO-failed notification");
            TopNotification = new TopNotification
            {
                Mode = TopNotificationMode.Alert,
                Title = Resources.SsoFailed_Title,
                MessagePt1 = Resources.SsoFailed_Body,
                CommandTitle = Resources.SsoFailed_SignIn,
                Command = LoginCommand,
                ResetCommand = ClearErrorCommand
            };

            CallOnMainThread(() => _appCommands.ShowNotificationWindow(TopNotification, showIfQuickAccessUiActive: true));
        }

        /// <summary>
        /// Localizes title and body, then replaces each "%key%" placeholder with its value. For
        /// example, parameter "name" with value "X" turns "Hi %name%" into "Hi X". Parameters with
        /// null values are skipped and their placeholders stay in the text.
        /// </summary>
        public void ShowUserNotification(UserNotification notification)
        {
            string title = GetLocalizedString(notification.Title);
            string body = GetLocalizedString(notification.MessagePt1);

            // check if a parameter need to be changed in the notification title or body
            if (notification.Parameters != null)
            {
                foreach (KeyValuePair<string, string> parameter in notification.Parameters)
                {
                    if (parameter.Value == null)
                    {
                        continue;
                    }

                    title = title.Replace("%" + parameter.Key + "%", parameter.Value);
                    body = body.Replace("%" + parameter.Key + "%", parameter.Value);
                }
            }

            TopNotification = new TopNotification
            {
                Mode = GetNotificationMode(notification.Mode),
                Title = title,
                MessagePt1 = body,
                MessagePt2 = GetLocalizedString(notification.MessagePt2),
                ResetCommand = ClearErrorCommand
            };

            //for showing it even when the application is not in focus
            CallOnMainThread(() => { _appCommands.ShowNotificationWindow(TopNotification, showIfQuickAccessUiActive: true); });
        }

        /// <summary>
        /// Runs the action inline when already on the dispatcher thread. Otherwise it is queued
        /// with BeginInvoke and this method returns before it runs.
        /// </summary>
        private void CallOnMainThread(Action act)
        {
            IApplicationDispatcherWrapper dispatcher = _applicationDispatcher;
            if (!dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(act);
            }
            else
            {
                act();
            }
        }
        /// <summary>
        /// Runs on the UI thread. If statistics are hidden while their tab is open, the view falls
        /// back to the sign-in tab.
        /// </summary>
        protected override void OnStatisticsPageHidden()
        {
            // If user is on the statistics page and the feature gets turned off, kick them back to the main page
            CallOnMainThread(() =>
            {
                if (SelectedTabIndex == 2 && !StatisticsPageVisible)
                {
                    SelectedTabIndex = 0;
                }
            });
        }

        /// <summary>
        /// Maps each service mode to the banner mode of the same name. Any unlisted value shows as
        /// Info.
        /// </summary>
        private TopNotificationMode GetNotificationMode(NotificationMode mode)
        {
            var notificationMode = TopNotificationMode.Info;
            switch (mode)
            {
                case NotificationMode.Alert:
                    notificationMode = TopNotificationMode.Alert;
                    break;
                case NotificationMode.Expired:
                    notificationMode = TopNotificationMode.Expired;
                    break;
                case NotificationMode.Positive:
                    notificationMode = TopNotificationMode.Positive;
                    break;
                case NotificationMode.Info:
                    notificationMode = TopNotificationMode.Info;
                    break;
            }

            return notificationMode;
        }

        //#endregion

        public void OnAutoLogin()
        {
            // A service-started auto-login sets the kill-switch flag, so a successful login only
            // hides the quick-access window instead of showing the main one.
            _appContext.IsKillSwitchEnabled = true;
            AutoLogin();
        }

        /// <summary>
        /// Stops idle monitoring and returns to the sign-in view unless an auto-login is running.
        /// It then cancels both the post-login continuation and any silent SSO attempt. An expired
        /// session gets the non-dismissable sign-in banner. Other notifications get a plain error
        /// without a support link, and a null notification shows nothing.
        /// </summary>
        public void OnSignOut(LogoutNotification notification)
        {
            WpfApplication.StopIdleMonitoring();
            if (!_autoLoginWorker.IsBusy)
            {
                SelectedPageIndex = 0;
            }

            lock (loginCtsLock)
            {
                loginCts?.Cancel();
            }

            lock (_silentSsoCtsLock)
            {
                _silentSsoCts?.Cancel();
                _silentSsoCts?.Dispose();
                _silentSsoCts = null;
            }

            if (notification != null)
            {
                if (notification.IsSessionExpired)
                {
                    SetSessionExpiredError(notification.Title, notification.Message);
                    return;
                }

                SetError(notification.Title, notification.Message, false);
            }
        }

        /// <summary>
        /// Service progress text is localized into StatusText for the progress view. A logged-out
        /// status also stops idle monitoring.
        /// </summary>
        public void OnLoginStatusChanged(LoginState status)
        {
            StatusText = GetLocalizedString(status.ProgressMessage);

            if (status.Status == LoginStatus.LoggedOut)
            {
                WpfApplication.StopIdleMonitoring(); // in case we get a spontaneous logout
            }
        }

        public void OnInstallationRelatedError(string errTitle, string errText)
        {
            SetError(errTitle, errText);
        }

        //#endregion

        private string GetUserFiendlyMessage(string message)
        {
            if (message == "NOT_ENOUGH_LICENSES_REMAINING")
            {
                return Resources.NoAvailableLicenses;
            }

            return message;
        }

        /// <summary>
        /// A null error or an unmatched case decides the support link. Null shows the link. A
        /// license shortage or a device-posture failure hides it. Otherwise only a
        /// LogoutNotification's own ShowSupportLink can show it, and every other error type hides
        /// it.
        /// </summary>
        private bool ShouldShowSupportLink(ILoginError loginError)
        {
            if (loginError == null)
            {
                return true;
            }

            if (loginError.Message == "NOT_ENOUGH_LICENSES_REMAINING")
            {
                return false;
            }

            if (loginError.Title == Resources.DevicePostureCheckFailed)
            {
                return false;
            }

            return (loginError as LogoutNotification)?.ShowSupportLink ?? false;
        }

    }
}
