/*
 * Runs the workspace sign-in page: the user enters a tenant, and a BackgroundWorker runs the login
 * off the UI thread. The worker reloads the app config, checks the tenant, tries a quick login
 * with the stored session token, and falls back to an OAuth2 browser login. It then loads the
 * user, map flags and VPN configs into the session context. The completion handler turns errors
 * into ErrorTitle and ErrorMessage, or navigates to MainPage. All steps share the one static
 * settings profile and save it after changes. ChangeWorkspace swaps in a fresh worker and logs out
 * in the background, and NotLoggingIn stays false while a login is running.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Newtonsoft.Json.Linq;
using NLog;
using Navigation;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.WebApiForSmb;
using DorlaTor.Core.WebApiForSmb.Auth0;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Properties;
using DorlaTor.SkinManagement;
using DorlaTor.Views;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

namespace DorlaTor.ViewModel
{
    // ReSharper disable once InconsistentNaming
    // ReSharper disable once ClassWithVirtualMembersNeverInherited.Global
    public class WorkspaceSelectionPageVm : INotifyPropertyChanged
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Read once, when the type is first used. Every instance reads and writes this same
        /// profile object, and each change is persisted with Settings.Instance().Save().
        /// </summary>
        private static readonly Profile settings = Settings.Instance().GetMainLoginProfile();

        //specifies whether the user has triggered the login directly - such as by pressing the sign-in button
        private bool userTriggeredLogin;
        //specifies whether this mode should be used as we are logging in from stored credentials - for currently using oauth
        private bool silentAuth0Login;

        /// <summary>
        /// ChangeWorkspace replaces this worker, so Login and the handlers always read the field
        /// rather than keeping their own reference.
        /// </summary>
        private BackgroundWorker bw;
        /// <summary>
        /// Starts as a no-op so that ChangeWorkspace can call it before any OAuth2 login has begun.
        /// OAuth2Login then replaces it with the Cancel of the current callbacks.
        /// </summary>
        private Action cancelWaitForAuth0Callback;
        /// <summary>
        /// Set while a thread-pool job is opening the find-workspace page, so repeated clicks don't
        /// launch the browser again.
        /// </summary>
        private bool openingFindWorkspace;

        /// <summary>
        /// Looked up from the application services on each access instead of being cached in a
        /// field.
        /// </summary>
        private AppSyncWorker AppSyncService
        {
            get { return WpfApplication.GetInstance().GetServices().GetAppSyncWorker(); }
        }

        public WorkspaceSelectionPageVm()
        {
            // Cancellation support is required because ChangeWorkspace calls CancelAsync, and
            // BackgroundWorker throws InvalidOperationException from CancelAsync when
            // WorkerSupportsCancellation is false.
            bw =  new BackgroundWorker {WorkerSupportsCancellation = true};
            cancelWaitForAuth0Callback = () =>
            {
                //do nothing
            };
            this.NotLoggingIn = true;

            NavigationService navigationService = WpfApplication.GetInstance().GetNavigationService();
            // LoadCompleted fires for every navigation. The handler detaches itself once its own
            // page has loaded, so it runs its logic at most once.
            navigationService.LoadCompleted += this.NavigationService_LoadCompleted;

            bw.DoWork += bw_DoWork;
            bw.RunWorkerCompleted += bw_RunWorkerCompleted;

            this.LoginCommand = new RelayCommand(this.LoginImpl);
            this.FindWorkspaceCommand = new RelayCommand(this.FindWorkspaceImpl);
            this.ChangeWorkspaceCommand = new RelayCommand(this.ChangeWorkspaceImpl);
            this.ClearErrorCommand = new RelayCommand(this.ClearErrorImpl);

            // Prefilled from the stored profile. It is null on a profile without a tenant, and
            // Login rejects that with the empty-tenant error.
            this.Tenant = settings.TenantId;
        }

        #region Bindings For UI

        private string tenant;
        public string Tenant      // This expression checks for a change between old and new values before notifying the user interface. 
        {
            get { return tenant; }
            set
            {
                // The comparison is ordinal, and no event is raised for an equal value. So Login's
                // Trim of an already trimmed tenant notifies nothing.
                if (String.Equals(tenant, value, StringComparison.Ordinal)) return;
                tenant = value;
                OnPropertyChanged("Tenant");       
            }
        }

        private bool notLoggingIn;
        public bool NotLoggingIn
        {
            get { return notLoggingIn; }
            set
            {
                if (Equals(this.notLoggingIn, value)) return;
                notLoggingIn = value;
                OnPropertyChanged("NotLoggingIn");
            }
        }

        private string errorTitle;
        public string ErrorTitle
        {
            get { return errorTitle; }
            set
            {
                if (String.Equals(errorTitle, value, StringComparison.Ordinal)) return;
                errorTitle = value;
                OnPropertyChanged("ErrorTitle");
            }
        }

        private string errorMessage;
        public string ErrorMessage
        {
            get { return errorMessage; }
            set
            {
                if (String.Equals(errorMessage, value, StringComparison.Ordinal)) return;
                errorMessage = value;
                OnPropertyChanged("ErrorMessage");
            }
        }

        public RelayCommand LoginCommand { get; private set; }

        public RelayCommand FindWorkspaceCommand { get; private set; }

        public RelayCommand ChangeWorkspaceCommand { get; private set; }

        public RelayCommand ClearErrorCommand { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;
    
        /// <param name="propertyName">Property name for whom the change event need to be raised.</param>
        public virtual void OnPropertyChanged(string propertyName)
        {
            // The delegate is copied first so that a handler removed between the null check and
            // the call can't cause a null reference. This matters because NotLoggingIn is also set
            // from thread-pool threads in ChangeWorkspace.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

        #region Bindings

        private void NavigationService_LoadCompleted(object sender, NavigationEventArgs e)
        {
            Page page = e.Content as Page;
            object viewModel = page?.DataContext;
            // Ignores navigations to other pages, or to pages bound to a different view-model
            // instance.
            if (!ReferenceEquals(this, viewModel)) return;
            WpfApplication.GetInstance().GetNavigationService().LoadCompleted -= this.NavigationService_LoadCompleted;
            // A missing ExtraData, or one of another type, falls back to default parameters.
            WorkspaceSelectionPageParams navParams = (e.ExtraData as WorkspaceSelectionPageParams) ?? new WorkspaceSelectionPageParams();
            if (navParams.AttemptSilentLoginOnLoad)
            {
                // Silent login needs a stored tenant and QuickLoginEnabled. That flag is only set
                // after a successful OAuth2 login in bw_DoWork.
                if (settings.TenantId != null && settings.QuickLoginEnabled)
                {
                    //attempt silent login using the quick login credentials
                    this.Login(true);
                }
            }
        }

        private void LoginImpl()
        {
            Login();
        }

        private void Login(bool silent = false)
        {
            // A second request while the worker runs is dropped, not queued.
            if (bw.IsBusy) return;

            if (string.IsNullOrWhiteSpace(Tenant))
            {
                SetError(DorlaTor.Properties.Resources.TenantIdCannotBeEmptyErrTitle, DorlaTor.Properties.Resources.TenantIdCannotBeEmptyErrMessage);
                return;
            }

            // Trimmed before the worker starts, so the worker reads the trimmed value through
            // this.Tenant. For example, " myteam " is sent as "myteam".
            Tenant = Tenant.Trim();
            // Set on every call, including the silent login on page load. The completion handler
            // reads it in the Me client mode branches.
            userTriggeredLogin = true;
            silentAuth0Login = silent;
            ClearErrorImpl();
            // Keeps the UI disabled until the completion handler or ChangeWorkspace sets it back
            // to true.
            NotLoggingIn = false;
            //start the background job for Login if it was not already running
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on a worker thread. An exception thrown here reaches bw_RunWorkerCompleted as
        /// e.Error. Setting e.Cancel marks outcomes whose error text, if any, is already set. The
        /// CancellationPending checks between network calls stop an attempt that ChangeWorkspace
        /// abandoned; that worker no longer has this VM's completion handler attached.
        /// </summary>
        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = (BackgroundWorker)sender;
            var context = WpfApplication.GetInstance().GetContext();
            // Reloaded at the start of every attempt, so later casts of WebApi.AppConfig and the
            // config reads below see current values.
            context.ReLoadAppConfig();
            if (worker.CancellationPending) return;
            //everything that accesses internet is unreliable
            if (!context.IsInternetReachable())
            {
                // Called once when the reachability check fails. The fetch below runs either way.
                context.Retry();
            }
            // Blocks the worker thread until the fetch finishes. A failure arrives in e.Error
            // wrapped in an AggregateException, not a CaughtWebException, so it falls into the
            // unexpected-error branch of the completion handler.
            context.FetchSmbAppConfigAsync().Wait();

            if (worker.CancellationPending) return;

            var client = WebApi.NewSmbWebApiClient();
            // Resolves the typed name to a Tenant, whose Id and ClientId feed both the API auth
            // and the OAuth2 login. If this throws a CaughtWebException, the completion handler
            // maps it, including the TenantNotFound case.
            var tenant = client.CheckTenant(this.Tenant);

            if (worker.CancellationPending) return;

            SmbWebApiAuth auth = null;
            SmbLoginResult loginResult = null;
            string sessionToken = settings.SessionToken;
            
            // Quick login runs only when the session token, user name and both VPN keys are
            // stored. Otherwise loginResult stays null and the OAuth2 path below runs.
            if (sessionToken != null && settings.userName != null && settings.VpnAccessKey != null && settings.VpnSecretKey != null)
            {
                auth = new SmbWebApiAuth(sessionToken, tenant.Id, settings.userName);

                //try quick login with session ID
                loginResult = client.QuickLogin(auth, settings.VpnAccessKey, settings.VpnSecretKey);

                // On success, the installation record is refreshed and app sync starts. Any other
                // status falls through to the full login below.
                if (loginResult.Status == AuthenticationStatus.Success)
                {
                    //update installation settings
                    string installationId = GetOrCreateWebApiInstallationId(context, client);
                    client.UpdateInstallation(installationId, auth, context.GetEnvironmentInfo(), context.GetAppVersion().ToString(), SkinManager.Default.AppDispNameShort);

                    //start the update service
                    int intervalMin = ((SmbAppConfig)WebApi.AppConfig).AppSyncCheckIntervalMin;
                    AppSyncService.Start(intervalMin, client, loginResult.PlatformSettings, loginResult.SettingsLastModifiedAt);
                }
            }

            //check if login with session ID has failed, and in this case need to login
            if (loginResult == null || loginResult.Status != AuthenticationStatus.Success)
            {
                // Stored auth data is wiped and saved before the browser login. A failed or
                // cancelled OAuth2 attempt therefore leaves no stale session token for the next
                // quick login.
                settings.ClearAuthData();
                Settings.Instance().Save();

                if (worker.CancellationPending) return;

                // Blocks until the browser flow returns. The silent flag comes from the most
                // recent Login call.
                OAuth2Result oAuthResult = OAuth2Login((SmbAppConfig)WebApi.AppConfig, tenant, this.silentAuth0Login);

                // The raw JWT becomes the session token. It is null when the result carries no
                // payload.
                sessionToken = oAuthResult.JwtPayload?.RawJwt;

                // The browser had focus during OAuth2, so the window is brought back after the
                // flow returns.
                BringAppToFront();

                // A user cancel sets e.Cancel without an error text, so the completion handler
                // only re-enables the UI.
                if (oAuthResult.IsAuthCanceled)
                {
                    e.Cancel = true;
                    Logger.Info($"Oauth2 login was cancelled");
                    return;
                }

                if (oAuthResult.Error != null)
                {
                    e.Cancel = true;
                    Logger.Error("Oauth2 login failed. " + oAuthResult.Error.Message);
                    SetError("OAuth2 failed", oAuthResult.Error.Message);
                    return;
                }

                if (worker.CancellationPending) return;

                var installationId = GetOrCreateWebApiInstallationId(context, client);
                // The user id comes from the JWT payload obtained above.
                auth = new SmbWebApiAuth(sessionToken, tenant.Id, oAuthResult.JwtPayload.UserId);

                // The helper also handles a server that doesn't know this installation id.
                loginResult = Login(context, client, auth, installationId);

                if (loginResult.Status == AuthenticationStatus.Success)
                {
                    // The VPN credentials and session token are stored in protected form through
                    // DataProtector. Setting QuickLoginEnabled lets later page loads attempt a
                    // silent login, and the quick-login branch above later reads these saved
                    // values.
                    settings.ProtectedVpnAccessKey = DataProtector.ToProtectedString(loginResult.User.VpnUsername);
                    settings.ProtectedVpnSecretKey = DataProtector.ToProtectedString(loginResult.User.VpnPassword);
                    settings.TenantId = tenant.Id;
                    settings.userName = loginResult.User.Username;
                    settings.ProtectedSessionToken = DataProtector.ToProtectedString(sessionToken);
                    settings.QuickLoginEnabled = true;

                    int intervalMin = ((SmbAppConfig)WebApi.AppConfig).AppSyncCheckIntervalMin;
                    AppSyncService.Start(intervalMin, client, loginResult.PlatformSettings, loginResult.SettingsLastModifiedAt);
                    Settings.Instance().Save();
                }
            }

            // Reached with the quick-login result when it succeeded, otherwise with the OAuth2
            // login result. Only the Failure and Expierd statuses set a message; any other
            // non-success status cancels silently.
            if (loginResult.Status != AuthenticationStatus.Success)
            {
                e.Cancel = true;

                if (loginResult.Status == AuthenticationStatus.Failure)
                {
                    SetError(DorlaTor.Properties.Resources.InvalidUsernameErrTitle, DorlaTor.Properties.Resources.InvalidUsernameErrMsg);
                }
                if (loginResult.Status == AuthenticationStatus.Expierd)
                {
                    SetError(DorlaTor.Properties.Resources.AccountExpiredErrTitle, DorlaTor.Properties.Resources.AccountNotFoundErrMessage);
                }

                return;
            }

            IWebApiUser user = loginResult.User;
            // A null user is replaced by an UnauthenticatedUser before it is stored in
            // WebApi.CurrentUser.
            WebApi.CurrentUser = user ?? new UnauthenticatedUser();

            SmartWidgetData smartWidgetData = (SmartWidgetData) client.GetSmartWidgetData(auth);

            IAppConfig appConf = WebApi.AppConfig;

            // Pushes the app config to the IServiceConfigSvc WCF service through a proxy that is
            // closed after the call.
            Wcf.InvokeWcfThenClose<IServiceConfigSvc>(svc => svc.SetRuntimeSettings(appConf));
            // The flags are needed first because PopulateRuntimeSettings consumes them on the next
            // line.
            var mapFlags = this.GetMapFlags(client, auth);

            context.PopulateRuntimeSettings(mapFlags);
            GeoIpInfo geoInfo = context.GetIpGeoInfo();
            var userList = context.GetUserList(user.Username);
            IVpnConfigs newVpnConfigs = client.GetVpnConfigs(auth, null);
            // The freshly fetched VPN configs are merged into this user's stored server list
            // before the session user is set.
            userList.AddOrUpdateNewVpnServerList(newVpnConfigs, true);
            context.SetUser(new UserInfo(appConf, newVpnConfigs, geoInfo));
            // The custom domain is chosen by the country code from the geo-IP lookup, and is used
            // here only in the log line.
            string customDomain = appConf.GetDomain(geoInfo.CountryCode);

            Logger.Info("Login succeded. Ip:{0}, Country Code: {1}, Region: {2}, Domain name: {3}", geoInfo.Ip, geoInfo.CountryCode, geoInfo.GetRegion(), customDomain);

            // The profile is saved here only on the first successful sign-in; SaveCurrentSettings
            // below saves on every success.
            if (!settings.SignedInAtLeastOnce)
            {
                settings.SignedInAtLeastOnce = true;
                Settings.Instance().Save();
            }

            SaveCurrentSettings();
            // The message goes out on the thread pool, so it may be handled before or after
            // MainPageVm is assigned below.
            SendSuccessfullLoginMessage();

            //if successfully logged in, move to the main page
            WpfApplication.GetInstance().GetContext().MainPageVm = new MainPageVm
            {
                SmartWidgetData = smartWidgetData
            };
        }

        /// <summary>
        /// Tries client.Login once. On success it refreshes the installation record. If the first
        /// attempt throws a CaughtWebException for InstallationNotFound, it creates the
        /// installation before trying again. Any other web error is retried once without creating
        /// one. Exceptions from the second attempt propagate to e.Error, and a successful retry
        /// does not call UpdateInstallation.
        /// </summary>
        private SmbLoginResult Login(SessionContext context, SmbWebApiClient client, SmbWebApiAuth auth, string installationId)
        {
            try
            {
                var result = client.Login(auth, installationId);
                if (result.Status == AuthenticationStatus.Success)
                {
                    client.UpdateInstallation(installationId, auth, context.GetEnvironmentInfo(), context.GetAppVersion().ToString(), SkinManager.Default.AppDispNameShort);
                }

                return result;
            }
            catch (CaughtWebException e)
            {
                if (SmbApiErrors.Err404.InstallationNotFound.Happened(e))
                {
                    client.CreateInstallation(installationId, context.GetEnvironmentInfo(), context.GetAppVersion().ToString(), SkinManager.Default.AppDispNameShort);
                }

                return client.Login(auth, installationId);
            }
        }

        private OAuth2Result OAuth2Login(SmbAppConfig conf, Tenant tenant, bool silentLogin)
        {
            // An Auth0.CustomDomain entry in the app settings takes precedence over the domain
            // from the fetched config.
            var auth0Endpoints = new Auth0Endpoints(ConfigurationManager.AppSettings["Auth0.CustomDomain"] ?? conf.Auth0CustomDomain);
            
            var options = new Auth0LoginOptions
            {
                LoginContext = tenant,
                Silent = silentLogin
            };

            Auth0WebApiClient auth0WebApiClient = WebApi.NewAuth0WebApiClient();

            var callbacks = new Auth0Callbacks
            {
                AuthCallback = this.HandleAuth0Callback,
                ChangeWorkspaceCallback = () =>
                {
                    // Invoked from the browser flow while the worker is waiting on it. It passes
                    // false so ChangeWorkspace doesn't cancel the very wait it runs inside. The
                    // returned text goes back to the browser side.
                    Logger.Info($"User changes workspace from {tenant.Id} via Lock in the browser.");
                    ChangeWorkspace(false);
                    return $"You were logging into {tenant.Id} and decided to use different workspace. Please return to the app.";
                }
            };

            // Stored so that a workspace change started from the app can abort the wait for the
            // browser callback.
            this.cancelWaitForAuth0Callback = callbacks.Cancel;

            return auth0WebApiClient.OAuth2Login(auth0Endpoints, tenant.Id, tenant.ClientId, callbacks, options);
        }

        private static void BringAppToFront()
        {
            // BeginInvoke is needed because this runs on the worker thread, and window calls must
            // be made on the dispatcher thread. A hidden or missing window is left alone.
            WpfApplication.GetInstance().Dispatcher.BeginInvoke((Action)(() =>
            {
                Window mw = WpfApplication.GetInstance().MainWindow;
                if (mw != null && mw.IsVisible) mw.Activate();
            }));
        }


        /// <summary>
        /// Builds the HTML returned to the browser after the OAuth2 redirect. It loads the embedded
        /// resource whose name ends with pageTemplate.html, fills {FirstName}, with an empty name
        /// when the payload is null, and fills {Message}. It also replaces one CSS comment marker
        /// with display: inline to reveal either the error or the success section. On success the
        /// tenant comes from LoginContext, which OAuth2Login sets to the Tenant.
        /// </summary>
        private string HandleAuth0Callback(OAuthError oAuthError, P81JwtPayload jwtPayload, Auth0LoginOptions opts)

        {
            var asm = Assembly.GetExecutingAssembly();
            // Single throws InvalidOperationException when no resource name, or more than one,
            // ends with the template name.
            var res = asm.GetManifestResourceNames().Single(n => n.EndsWith("pageTemplate.html"));
            string auth0ResultPage;
            using (Stream stream = asm.GetManifestResourceStream(res))
            using (StreamReader reader = new StreamReader(stream))
            {
                auth0ResultPage = reader.ReadToEnd();
            }
            string red = auth0ResultPage.Replace("{FirstName}", jwtPayload?.Name ?? string.Empty);

            if (oAuthError != null)
            {
                red = red.Replace("/*error*/", "display: inline;")
                    .Replace("{Message}", $"You requested to switch to a different workspace. Please proceed to the app to continue.");
            }
            else
            {
                var tenant = (Tenant)opts.LoginContext;
                red = red.Replace("/*succes*/", "display: inline;")
                    .Replace("{Message}", $"The Perimeter 81 authentication for the {tenant.Id} workspace was successful. Please return to the app to complete your login.");
            }

            return red;
        }

        /// <summary>
        /// Raised after DoWork ends, on the thread that started the worker when that thread has a
        /// synchronization context. Errors are mapped to messages. A cancelled run only re-enables
        /// the UI, since any message was already set. Success navigates to MainPage. An
        /// ObjectDisposedException from any of this is logged and swallowed.
        /// </summary>
        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (e.Error != null)
                {
                    Logger.Warn(e.Error, "Login failed");
                    // In Me client mode, a failed login with userTriggeredLogin false quits the
                    // host instead of showing an error.
                    if (MeClientMode.IsMeClient() && userTriggeredLogin == false)
                    {
                        MeClientHost.Quit(false, false);
                        return;
                    }

                    // Non-web exceptions yield null here. If none of the API error checks below
                    // matches, they end in the last branch with the not-connected message.
                    CaughtWebException webException = (e.Error as CaughtWebException);
                    //handle expected errors from API first
                    if (SmbApiErrors.Err404.TenantNotFound.Happened(webException))
                    {
                        SetError(DorlaTor.Properties.Resources.TenantIdCannotBeEmptyErrTitle, DorlaTor.Properties.Resources.TenantIdCannotBeEmptyErrMessage);
                    }
                    else if (SmbApiErrors.Err404.AccountNotFound.Happened(webException))
                    {
                        SetError(DorlaTor.Properties.Resources.AccountNotFoundErrTitle, DorlaTor.Properties.Resources.AccountNotFoundErrMessage);
                    }
                    else if (SmbApiErrors.Err404.UserNotFound.Happened(webException))
                    {
                        SetError(DorlaTor.Properties.Resources.UserNotFoundErrTitle, DorlaTor.Properties.Resources.AccountNotFoundErrMessage);
                    }
                    else if (SmbApiErrors.Err403.MaxSessionLimitReached.Happened(webException))
                    {
                        SetError(DorlaTor.Properties.Resources.MaxSessionLimitReachedErrTitle, DorlaTor.Properties.Resources.MaxSessionLimitReachedErrMsg);
                    }
                    else if (SmbApiErrors.Err403.NoAvailableLicenses.Happened(webException))
                    {
                        SetError(DorlaTor.Properties.Resources.NoAvailableLicensesErrTitle, DorlaTor.Properties.Resources.AccountNotFoundErrMessage);
                    }
                    else if (webException?.HttpHeaders?.HasAccountExpired() ?? false)
                    {
                        SetError(DorlaTor.Properties.Resources.AccountExpiredErrTitle, DorlaTor.Properties.Resources.AccountNotFoundErrMessage);
                    }
                    else
                    {
                        //some unexpected error
                        SetError(DorlaTor.Properties.Resources.UnexpectedError, webException?.ExceptionDetails?.Message ?? DorlaTor.Properties.Resources.NotConnectedInterntMsg);
                    }

                    if (MeClientMode.IsMeClient() && userTriggeredLogin)
                    {
                        MeClientHost.AuthenticationFailed();
                    }

                    NotLoggingIn = true;
                }
                else
                {

                    // Covers user cancel, an OAuth2 error and a non-success login status. DoWork
                    // has already set any error text for these.
                    if (e.Cancelled)
                    {
                        NotLoggingIn = true;
                        return;
                    }

                    NavigationExtensions.NavigateTo<MainPage>(WpfApplication.GetInstance().GetNavigationService(), null);
                }
            }
            catch (ObjectDisposedException ex)
            {
                Logger.ErrorException("Unexpected exception after login success (likely due to simultaneous login attempts)", ex);
            }
        }

        /// <summary>
        /// Registers a new installation when the app reports it is uninstalled, no id is stored, or
        /// the installed version is below 4.4.1. For example, an installed 4.4.0 compares less than
        /// 4.4.1, so each call registers and saves a new id for as long as that holds. Otherwise
        /// the stored id is returned unchanged.
        /// </summary>
        private string GetOrCreateWebApiInstallationId(SessionContext context, SmbWebApiClient smbWebApiClient)
        {
            if (context.IsUninstalled() || string.IsNullOrWhiteSpace(settings.WebApiInstallationId) || context.GetInstalledVersion() < new Version(4,4,1))
            {
                // An id from AutoStartRegistry is preferred, and a random GUID is used when it
                // returns null.
                string installationId = AutoStartRegistry.NewInstallationId() ?? Guid.NewGuid().ToString();

                smbWebApiClient.CreateInstallation(installationId, context.GetEnvironmentInfo(), context.GetAppVersion().ToString(), SkinManager.Default.AppDispNameShort);
                settings.WebApiInstallationId = installationId;
                Settings.Instance().Save();
            }

            return settings.WebApiInstallationId;
        }

        /// <summary>
        /// Reads the "results" array of the flag response. If it is missing or isn't an array, the
        /// result is an empty dictionary. ToDictionary throws ArgumentException when two flags
        /// share an ObjectId.
        /// </summary>
        private Dictionary<string, MapFlag> GetMapFlags(SmbWebApiClient client, SmbWebApiAuth auth)
        {
            JObject res = client.GetFlagObjects(auth);
            JArray flags = res.SelectToken("results") as JArray;
            if (flags == null)
            {
                return new Dictionary<string, MapFlag>();
            }

            return flags.ToObject<MapFlag[]>().ToDictionary(i => i.ObjectId, i => i);
        }

        private void SendSuccessfullLoginMessage()
        {
            // Sent from the thread pool, so DoWork doesn't wait for the recipients to handle the
            // message.
            ThreadPool.QueueUserWorkItem(
                delegate
                {
                    //Send message notification that the user has successfully connected.
                    //The client will navigate to Main Page automatically from this register point.
                    Messenger.Default.Send(new DorlaTorSignInSuccessMessage());
                }
            );
        }

        private void SaveCurrentSettings()
        {
            Settings.Instance().Save();
        }

        #endregion

        #region Command Bindings

        private void ChangeWorkspaceImpl()
        {
            ChangeWorkspace();
        }
        

        /// <summary>
        /// Detaches the current worker's handlers first so its completion never reaches this VM,
        /// then requests cancellation, which DoWork checks between steps. It cancels the
        /// browser-callback wait unless it was called from that callback. A fresh, idle worker
        /// replaces the old one, so the next Login passes the IsBusy check at once. Finally it logs
        /// out server-side in the background when session data exists.
        /// </summary>
        private void ChangeWorkspace(bool cancelCallback = true)
        {
            Logger.Info("User changes workspace through the app.");
            //Unsubscribe current bw
            bw.DoWork -= bw_DoWork;
            bw.RunWorkerCompleted -= bw_RunWorkerCompleted;
            bw.CancelAsync();

            if (cancelCallback)
            {
                this.cancelWaitForAuth0Callback();
            }

            //Create new Backround Worker
            var newBw = new BackgroundWorker
            {
                WorkerSupportsCancellation = true
            };

            newBw.DoWork += bw_DoWork;
            newBw.RunWorkerCompleted += bw_RunWorkerCompleted;

            //Replace current bw with the new one
            Interlocked.Exchange(ref bw, newBw);

            // Logout needs a session token, tenant and installation id. Without all three there is
            // nothing to log out, and only the UI is reset.
            if (settings.SessionToken != null && settings.TenantId != null && settings.WebApiInstallationId != null)
            {
                ThreadPool.QueueUserWorkItem(st =>
                {
                    try
                    {
                        var auth = new SmbWebApiAuth(settings.SessionToken, settings.TenantId, null);
                        bool success = WebApi.NewSmbWebApiClient().Logout(auth, settings.WebApiInstallationId);
                        if (success)
                        {
                            // Auth data is cleared only when Logout reports success. Exceptions
                            // are logged and ignored, and the UI is re-enabled in both cases.
                            settings.ClearAuthData();
                            Settings.Instance().Save();
                        }

                    }
                    catch (Exception e)
                    {
                        Logger.Warn(e, "Failed to logout during Change Workspace. ");
                    }

                    //Finally, restore the login window back to start.
                    this.NotLoggingIn = true;
                });
            }
            else
            {
                //Restore
                this.NotLoggingIn = true;
            }
        }

        private void FindWorkspaceImpl()
        {

            // Ignores clicks while a previous request is still opening the page. The flag is
            // cleared on the pool thread after the browser launch.
            if (openingFindWorkspace)
                return;

            openingFindWorkspace = true;

            ThreadPool.QueueUserWorkItem(st =>
            {
                SessionContext context = WpfApplication.GetInstance().GetContext();
                context.ReLoadAppConfig();
                
                // The URL is read from the config that was reloaded just above.
                BrowserLauncher.Open(((SmbAppConfig)WebApi.AppConfig).FindWorkspaceUrl);
                this.openingFindWorkspace = false;
            });

        }

        private void ClearErrorImpl()
        {
            SetError(null, null);
        }

        /// <summary>
        /// Appends a trailing period when it is missing, so "Login failed" becomes "Login failed.".
        /// Null passes through untouched, which is how ClearErrorImpl blanks both properties.
        /// </summary>
        private void SetError(string errTitle, string errMessage)
        {
            if (errTitle != null && !errTitle.EndsWith(".")) errTitle += ".";
            if (errMessage != null && !errMessage.EndsWith(".")) errMessage += ".";
            ErrorTitle = errTitle;
            ErrorMessage = errMessage;
        }

        #endregion
    }
}
