/*
 * Wraps a named-pipe IPC connection to a background service and exposes login, user-profile, VPN,
 * public-IP and update operations as awaitable calls. StartAsync must run first: it connects the
 * pipe within a fixed timeout, builds the shared call invoker, creates the login and hub proxies,
 * and starts a profile load. The VPN and public-IP proxies are created on first use. The same
 * object registers as the target for several callback interfaces, and the service's pushes of VPN
 * state, login status and SDP service connection state are forwarded into reactive subjects. The
 * connect-and-wait and disconnect-and-wait methods send a command, then wait a bounded time on the
 * VPN state subject.
 */
namespace ProfileServices
{
    using DorlaTor.Core;
    using DorlaTor.Core.CrossSolution;
    using DorlaTor.Core.Ipc.Client;
    using DorlaTor.Core.Ipc.Model;
    using DorlaTor.Core.Ipc.Service;
    using DorlaTor.Core.NamedPipesIpc;
    using DorlaTor.Core.NamedPipesIpc.Proxies;
    using DorlaTor.Core.Sdp;
    using DorlaTor.Core.Sdp.Models;
    using DorlaTor.Core.TrustedWifi;
    using DorlaTor.Core.Vpn;
    using DorlaTor.Core.WebApiInterface;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;
    using System.Threading.Tasks;
    using NLog;

    public class DorlaTorIpcClient : ISvcToUiCallbacks, IUserProfileCallback,
        ILoginSvcCallback, IVpnSvcCallback, IAgentUpdatesCallback
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Guards only the lazy creation of publicIpSvc; the VPN proxy is created without taking
        /// this lock.
        /// </summary>
        private readonly object lockObject = new();
        private ILoginSvc loginSvc;
        private ISvcToUiHub svcToUiHub;
        private IUserProfileSvc userProfileSvc;
        private IVpnSvc vpnSvc;
        private IPublicIpSvc publicIpSvc;
        /// <summary>
        /// Starts as Disconnected, so a disconnect-and-wait issued before any state push returns at
        /// once.
        /// </summary>
        private readonly BehaviorSubject<VPNConnectionState> vpnState = new(VPNConnectionState.Disconnected);
        /// <summary>
        /// Holds NotLogged until OnLoginStatusChanged pushes a status; as a BehaviorSubject it
        /// hands its latest value to each new subscriber at once.
        /// </summary>
        private readonly BehaviorSubject<LoginStatus> loginStatus = new(LoginStatus.NotLogged);
        /// <summary>
        /// Upper bound in seconds for the connect and disconnect waits; each wait computes its
        /// deadline when it starts, so with 30 a wait ends 30 seconds after it is set up.
        /// </summary>
        private int maxConnectDelaySeconds;
        private IpcClient pipeClient;
        private ClientCallInvoker callInvoker;
        /// <summary>
        /// Milliseconds StartAsync waits for the pipe to connect, so 12 seconds.
        /// </summary>
        private int pipeConnectTimeout = 12000;
        /// <summary>
        /// A plain Subject keeps no current value, so subscribers only see updates pushed after
        /// they subscribe.
        /// </summary>
        public Subject<ServiceConnectionState> ServiceConnectionStates = new();

        /// <summary>
        /// Returns the live subject itself, so callers can subscribe to it and can also push values
        /// into it.
        /// </summary>
        public BehaviorSubject<VPNConnectionState> GetConnectionStateSubject()
        {
            return vpnState;
        }

        public BehaviorSubject<LoginStatus> GetLoginStatusSubject()
        {
            return loginStatus;
        }

        /// <summary>
        /// The pipe client is only created here; nothing connects until StartAsync runs.
        /// </summary>
        public DorlaTorIpcClient(int maxConnectDelay)
        {
            maxConnectDelaySeconds = maxConnectDelay;
            pipeClient = new IpcClient(DorlaTorProcess.MainPipeName, true);
        }

        public async Task StartAsync()
        {
            var connectTask = pipeClient.ConnectAsync();
            // Task.WhenAny returns whichever task finishes first and does not rethrow the
            // exception of either one.
            var finished = await Task.WhenAny(connectTask, Task.Delay(pipeConnectTimeout));

            // If the delay wins, the pipe client is disposed and the caller gets
            // IpcDisconnectedException; the connect task is not awaited.
            if (finished != connectTask)
            {
                pipeClient.Dispose();
                throw new IpcDisconnectedException();
            }

            // Awaiting the finished connect task rethrows its exception, so a failed connect
            // surfaces here before any proxy is built.
            await connectTask;

            // Every proxy below is built on this invoker, so it must exist first; methods that use
            // loginSvc or userProfileSvc before StartAsync reaches this point meet null fields and
            // throw NullReferenceException.
            callInvoker = new ClientCallInvoker(pipeClient);
            InitLoginSvc();
            InitSvcToUiHub();
            LoadUserProfile();
        }

        private void InitLoginSvc()
        {
            loginSvc = new LoginSvcClient(callInvoker);
            callInvoker.Subscribe(typeof(ILoginSvcCallback), this);
        }

        private async Task InitVpnSvc()
        {
            // Returns early once the proxy exists, so the subscription and the state request run
            // only on first use.
            if (vpnSvc != null)
            {
                return;
            }

            vpnSvc = new SvcClientFactory(callInvoker).Create<IVpnSvc>();
            callInvoker.Subscribe(typeof(IVpnSvcCallback), this);
            // Requests a state push right after subscribing, so OnConnectionStateChanged can
            // update vpnState before the first VPN command.
            await vpnSvc.PushStateToClient();
        }

        private void InitSvcToUiHub()
        {
            svcToUiHub = new SvcClientFactory(callInvoker).Create<ISvcToUiHub>();
            callInvoker.Subscribe(typeof(ISvcToUiCallbacks), this);
            // SetCallback is not awaited; StartAsync moves on, and a fault is only logged by this
            // continuation.
            svcToUiHub.SetCallback().ContinueWith(t =>
            {
                if (t.Exception == null)
                {
                    return;
                }
                logger.Error(t.Exception, "SvcToUiHub has no access to the Windows service.");
            });
        }

        /// <summary>
        /// This is async void, so StartAsync returns before the profile has loaded, and a failed
        /// load is only logged. userProfileSvc is assigned before the await, so profile calls made
        /// right after StartAsync find a proxy in place.
        /// </summary>
        private async void LoadUserProfile()
        {
            if (userProfileSvc != null)
            {
                return;
            }

            // Subscribes before the load starts, so profile callbacks sent during the load reach
            // this instance.
            callInvoker.Subscribe(typeof(IUserProfileCallback), this);

            userProfileSvc = new UserProfileSvcClient(callInvoker);
            try
            {
                // Sends this process's id and the app data directory with the load request.
                var profile = await userProfileSvc.LoadProfile(new LoadProfileArgs
                {
                    clientPid = Process.GetCurrentProcess().Id,
                    userProfileDir = DorlaTorProcess.GetAppDataDirectory()
                });

                // Routes the loaded profile through the handler used for pushed changes, marked as
                // not synced; that handler takes no action.
                OnUserProfileChanged(new OnUserProfileChangedArgs { userProfile = profile, syncedWithSdpc = false });
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to load the user profile.");
            }
        }

        /// <summary>
        /// With no pid, the current process id is sent; the user principal name is sent empty.
        /// </summary>
        public async Task<bool> AutoLoginAsync(int? pid = null)
        {
            var loginResult = await loginSvc.AutoLogin(new AutoLoginArgs
            {
                clientPid = pid ?? Process.GetCurrentProcess().Id,
                userPrincipalName = string.Empty
            });
            return loginResult.LoginSucceeded;
        }

        public async Task<GeoIpResult> GetPublicIpAsync()
        {
            // Double-checked locking: the outer check skips the lock once the proxy exists, and
            // the inner check stops two callers that both saw null from each creating a proxy.
            if (publicIpSvc == null)
            {
                lock (lockObject)
                {
                    if (publicIpSvc == null)
                    {
                        publicIpSvc = new SvcClientFactory(callInvoker).Create<IPublicIpSvc>();
                    }
                }
            }

            return await publicIpSvc.GetPublicIp();
        }

        /// <summary>
        /// Sends this process's id along with the tenant, email and API key, and returns only the
        /// success flag of the result.
        /// </summary>
        public async Task<bool> ImplicitLoginAsync(string tenantId, string email, string apiKey)
        {
            var args = new LoginArgs
            {
                clientPid = Process.GetCurrentProcess().Id,
                tenantId = tenantId,
                email = email,
                apiKey = apiKey
            };
            var loginResult = await loginSvc.ImplicitLogin(args);
            return loginResult.LoginSucceeded;
        }

        /// <summary>
        /// Same as ImplicitLoginAsync, but it authenticates with an ID token instead of email and
        /// API key.
        /// </summary>
        public async Task<bool> LoginWithTokenAsync(string token, string tenantId)
        {
            var args = new LoginArgs
            {
                clientPid = Process.GetCurrentProcess().Id,
                tenantId = tenantId,
                idToken = token
            };

            var loginResult = await loginSvc.LoginWithImplicitToken(args);
            return loginResult.LoginSucceeded;
        }

        public async Task LogoutAsync()
        {
            // When the profile disables sign-out, only an InviteLink login may still log out; any
            // other login type throws InvalidOperationException before Logout is called.
            var profile = await userProfileSvc.GetUserProfile();
            if (profile.DisableSignOut)
            {
                var state = await loginSvc.GetLoginStatus();
                if (state.LoginType != LoginType.InviteLink)
                {
                    throw new InvalidOperationException("Sign out is disabled by admin");
                }
            }
            await loginSvc.Logout(new LogoutNotification());
        }

        public async Task<LoginState> GetLoginStateAsync()
        {
            return await loginSvc.GetLoginStatus();
        }

        public async Task<TimeSpan> GetIdleTimeAsync()
        {
            return await loginSvc.GetIdleTimeAsync();
        }

        public async Task<VpnNetworks> GetVpnNetworksAsync()
        {
            // Creates the VPN proxy and subscribes to VPN callbacks on first use.
            await InitVpnSvc();
            return await vpnSvc.GetVpnNetworksList();
        }

        public async Task<VpnConnectionInfo> GetConnectionInfoAsync()
        {
            await InitVpnSvc();
            return await vpnSvc.GetCurrentConnectionInfo();
        }

        public async Task<UserProfile> GetUserProfileAsync()
        {
            return await userProfileSvc.GetUserProfile();
        }

        public async Task UpdateUserProfileAsync(UserProfile profile)
        {
            await userProfileSvc.UpdateUserProfile(profile);
        }

        public async Task ConnectVpnForNetworkAsync(string networkId)
        {
            await InitVpnSvc();
            // Reads the protocol from the stored profile; the network and protocol are sent before
            // ConnectVpnByUser.
            var profile = await GetUserProfileAsync();
            var protocol = profile.ProtocolType;
            await vpnSvc.SelectNetwork((networkId, false));
            await vpnSvc.SelectProtocol(protocol);
            await vpnSvc.ConnectVpnByUser();
        }

        public async Task ConnectAndWaitForVpnAsync(string networkId)
        {
            await ConnectVpnForNetworkAsync(networkId);
            // Completes on the first Connected value, which can be the subject's current value; if
            // none arrives before the deadline, TakeUntil ends the sequence and FirstAsync throws
            // InvalidOperationException.
            await GetConnectionStateSubject()
                .TakeUntil(DateTimeOffset.UtcNow.AddSeconds(maxConnectDelaySeconds))
                .FirstAsync(state => state == VPNConnectionState.Connected);
        }

        public async Task DisconnectVpnAsync()
        {
            await InitVpnSvc();
            await vpnSvc.DisconnectVpn(new DisconnectVpnArgs());
        }

        public async Task DisconnectAndWaitAsync()
        {
            // Sends the disconnect request first; a timeout without Disconnected throws
            // InvalidOperationException, as in ConnectAndWaitForVpnAsync.
            await DisconnectVpnAsync();
            // Same wait pattern as connecting, but for Disconnected (the state the agent reports once
            // the tunnel is down). If the tunnel is already down, this completes immediately because
            // of the BehaviorSubject's current value.
            await GetConnectionStateSubject()
                .TakeUntil(DateTimeOffset.UtcNow.AddSeconds(maxConnectDelaySeconds))
                .FirstAsync(state => state == VPNConnectionState.Disconnected);
        }

        public async Task<bool> DownloadAndUpdateAsync()
        {
            // Update callbacks such as OnDowloadProgress are subscribed only for the span of the
            // download and removed once it completes.
            callInvoker.Subscribe(typeof(IAgentUpdatesCallback), this);

            // Removes any installer left from an earlier download before the new download starts.
            await callInvoker.ExecuteCallAsync(typeof(IAgentUpdatesSvc), nameof(IAgentUpdatesSvc.DeleteDownloadedInstaller));

            logger.Trace("Start Download");
            // Passes false as the single argument of the download call and waits for its bool
            // result.
            var isDownloaded = await callInvoker.ExecuteCallAsync<bool>(typeof(IAgentUpdatesSvc), nameof(IAgentUpdatesSvc.StartDownloadUpdateTask),
                false);
            logger.Trace("Download completed");
            callInvoker.Unsubscribe(typeof(IAgentUpdatesCallback), this);
            // The && short-circuits, so ExecuteUpdater runs only when the download returned true,
            // and its result becomes the return value.
            return isDownloaded && await callInvoker.ExecuteCallAsync<bool>(typeof(IAgentUpdatesSvc), nameof(IAgentUpdatesSvc.ExecuteUpdater));
        }

        public async Task BreakPipeAsync()
        {
            // Calls BreakPipe on the service hub; the incoming ISvcToUiCallbacks.BreakPipe
            // callback further down is a separate method and takes no action.
            await svcToUiHub.BreakPipe();
        }

        /// <summary>
        /// The interfaces require every callback from here on; only the ones that forward to a
        /// subject or write to the console use what they receive.
        /// </summary>
        public void OnSecurityCheckCompleted(OnSecurityCheckCompletedArgs e)
        {
        }

        public void OnAppConfigReceived(SdpAppConfig e)
        {
        }

        public void OnCanChangeNetworksChanged(bool e)
        {
        }

        public void OnSdpServiceConnectionUpdate(OnSdpServiceConnectionUpdateArgs e)
        {
            // Forwards only the connection state from the args to ServiceConnectionStates.
            ServiceConnectionStates.OnNext(e.sdpServiceConnectionState);
        }

        public void OnSdpServiceConnectionError()
        {
        }

        public void OnSecurityCheckStatusChanged(SecurityCheckStatus e)
        {
        }

        public void OnSwgEnabledChanged(SwgStateAndError e)
        {
        }

        public void OnUserProfileChanged(OnUserProfileChangedArgs e)
        {
        }

        public void OnLoginStatusChanged(LoginState e)
        {
            // Forwards only the Status part of the pushed LoginState, so loginStatus follows the
            // service's latest report.
            GetLoginStatusSubject().OnNext(e.Status);
        }

        public void OnInstallationRelatedError(string json, string uniqueId)
        {
        }

        public void OnSignOutStart()
        {
        }

        public void OnSignOut(LogoutNotification notification)
        {
        }

        public void OnConnectionError(ConnectionErrorType connectionError)
        {
        }

        public void OnConnectionStateChanged(VpnConnectionInfo connectionInfo)
        {
            // Feeds each pushed VPN state into vpnState; the connect and disconnect waits complete
            // on these values.
            GetConnectionStateSubject().OnNext(connectionInfo.ConnectionState);
        }

        public void OnVpnNetworksChanged(OnVpnNetworksChangedArgs e)
        {
        }

        public void OnDeferredVpnNetworkRemoval(OnDeferredVpnNetworkRemovalArgs e)
        {
        }

        public void OnChannelUpdate(OnChannelUpdateArgs args)
        {
        }

        public void OnNetworkConnectivityChanged(ConnectivityState state)
        {
        }

        public void OnSdpChannelRecoveryBegan()
        {
        }

        public void OnSdpChannelRecoveryEnded()
        {
        }

        public void OnNotificationToUser(UserNotification notification)
        {
            // Writes the title and both message parts separated by CR LF, with no trailing
            // newline, so later console output continues on the last line.
            Console.Write($"{notification.Title}\r\n{notification.MessagePt1}\r\n{notification.MessagePt2}");
        }

        public void OnTrustedNetworkConnectionChanged(bool connected)
        {
        }

        /// <summary>
        /// Reachable only while DownloadAndUpdateAsync holds the update subscription; progress
        /// values are not shown.
        /// </summary>
        public void OnDowloadProgress(short progress)
        {
        }

        public void AutoLogoutAct(bool onlyIsLoggedWithThisPid = false)
        {
        }

        /// <summary>
        /// Explicit interface implementation, so it can be called only through ISvcToUiCallbacks
        /// and not on the class; it takes no action.
        /// </summary>
        void ISvcToUiCallbacks.BreakPipe()
        {
        }

        public void OnLogsCollectionStatus(string json)
        {
        }

        public void OnLogsCollectionCompleted(LogsCollectionCompletedArgs e)
        {
        }

        public void OnLocationAccessRequired()
        {
        }

        public void OnAutoWifiSecuritySignInRequired()
        {
        }

        public void OnTrustedWifiNetworksEnabled(bool e)
        {
        }

        public void OnLogsCollectionFlagChanged(bool e)
        {
        }

        public void OnUiExitRequested()
        {
        }

        public void OnUserGuideSupportFlagChanged(bool e)
        {
        }

        public void OnLiveChatSupportFlagChanged(bool e)
        {
        }

        public void OnPhoneNumbersSupportFlagChanged(bool e)
        {
        }
    }
}
