/*
 * Connects a command-line client to a background service over a named pipe and exposes login, VPN,
 * user-profile and agent-update operations as async methods. StartAsync must finish first: it
 * opens the pipe, builds the one call invoker every service proxy shares, creates the login and
 * hub proxies and starts loading the profile. VPN operations create their proxy lazily on first
 * use. Service callbacks arrive on this same object, and three handlers push data into observable
 * state that the await-style methods watch until a target state appears or the timeout ends.
 */
using System;
using System.Diagnostics;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.NamedPipesIpc.Proxies;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Sdp.Models;
using DorlaTor.Core.Vpn;

namespace DorlaTor.Ipc.ClientBridge
{
    /// <summary>
    /// Implements all five callback interfaces, so the one instance registered with the invoker
    /// receives every service notification.
    /// </summary>
    public class AlveDorClient : ISvcToUiCallbacks, IUserProfileCallback, ILoginSvcCallback, IVpnSvcCallback, IAgentUpdatesCallback
    {
        static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        #region Ipc Services

        /// <summary>
        /// Stays null until StartAsync has run SubscribeToLoginSvcCallbacks, so the login methods
        /// below need StartAsync first.
        /// </summary>
        ILoginSvc m_loginSvcRpc;
        ISvcToUiHub m_signInHubRpc;
        IUserProfileSvc m_userProfileSvcRpc;
        /// <summary>
        /// Created lazily by SubscribeToVpnSvcCallbacks on the first VPN call, not in StartAsync.
        /// </summary>
        IVpnSvc m_vpnSvcRpc;

        #endregion

        #region Connection States

        /// <summary>
        /// A BehaviorSubject hands its latest value to each new subscriber, so a waiter sees the
        /// current state at once. It starts as Disconnected and changes only through
        /// OnConnectionStateChanged or the seeding step before a disconnect.
        /// </summary>
        readonly BehaviorSubject<VPNConnectionState> m_vpnConnectionState = new BehaviorSubject<VPNConnectionState>(VPNConnectionState.Disconnected);
        /// <summary>
        /// Holds LoginStatus.Null until the first OnLoginStatusChanged callback arrives.
        /// </summary>
        readonly BehaviorSubject<LoginStatus> m_signInStatus = new BehaviorSubject<LoginStatus>(LoginStatus.Null);

        /// <summary>
        /// Returns the live subject rather than a read-only view, so callers can also push values
        /// into it, as DisconnectAndAwaitDisconnectedAsync does.
        /// </summary>
        public BehaviorSubject<VPNConnectionState> GetVpnConnectionStateSubject()
        {
            return m_vpnConnectionState;
        }

        public BehaviorSubject<LoginStatus> GetSignInStatusSubject()
        {
            return m_signInStatus;
        }

        #endregion

        #region Client Services

        /// <summary>
        /// Bounds, in seconds, the wait for a target VPN state. It does not apply to the pipe
        /// connection, which uses a fixed 2000 ms.
        /// </summary>
        int m_serviceTimeoutSec;
        IpcClient m_loginIpcClient;
        /// <summary>
        /// One invoker backs every proxy and callback subscription. It is created in StartAsync
        /// after the pipe connects.
        /// </summary>
        ClientCallInvoker m_langIpcClientCallInvoker;

        #endregion

        #region Listeners
        /// <summary>
        /// A plain Subject keeps no value, so a subscriber sees only the updates that arrive after
        /// it subscribes.
        /// </summary>
        public Subject<ServiceConnectionState> ServiceConnectionChanges = new Subject<ServiceConnectionState>();
        #endregion

        /// <summary>
        /// The parameter is the state-wait timeout in seconds. The constructor only creates the
        /// pipe client and does not connect it.
        /// </summary>
        public AlveDorClient(int c)
        {
            m_serviceTimeoutSec = c;

            m_loginIpcClient = new IpcClient(DorlaTorProcess.MainPipeName, true);
        }

        /// <summary>
        /// Connects to the service pipe and subscribes to the service callbacks.
        /// </summary>
        /// <exception cref="IpcDisconnectedException">If the pipe could not be connected in time.</exception>
        public async Task StartAsync()
        {
            Task connectToPipeTask = m_loginIpcClient.ConnectAsync();
            // Races the pipe connection against a 2000 ms delay to decide whether the service
            // answered in time.
            Task completedConnectTask = await Task.WhenAny(connectToPipeTask, Task.Delay(2000));

            if (completedConnectTask != connectToPipeTask)
            {
                throw new IpcDisconnectedException();
            }
            // Awaiting the finished task again rethrows any exception it raised, so a connection
            // that fails fast still surfaces as an error.
            await connectToPipeTask;

            // Must come before the subscribe calls and the profile load, since each of them builds
            // on this invoker.
            m_langIpcClientCallInvoker = new ClientCallInvoker(m_loginIpcClient);
            SubscribeToLoginSvcCallbacks();
            SubscribeToSvcToUiHubCallbacks();
            // This is async void, so StartAsync returns before the profile load finishes; a failed
            // load is only logged.
            DownloadUserProfile();
        }

        private void SubscribeToLoginSvcCallbacks()
        {
            m_loginSvcRpc = new LoginSvcClient(m_langIpcClientCallInvoker);
            m_langIpcClientCallInvoker.Subscribe(typeof(ILoginSvcCallback), this);
        }

        private void SubscribeToVpnSvcCallbacks()
        {
            // The null check makes the proxy creation and callback registration happen once,
            // however many VPN methods are called.
            if (m_vpnSvcRpc == null)
            {
                m_vpnSvcRpc = new SvcClientFactory(m_langIpcClientCallInvoker).Create<IVpnSvc>();
                m_langIpcClientCallInvoker.Subscribe(typeof(IVpnSvcCallback), this);
            }
        }

        private void SubscribeToSvcToUiHubCallbacks()
        {
            m_signInHubRpc = new SvcClientFactory(m_langIpcClientCallInvoker).Create<ISvcToUiHub>();
            m_langIpcClientCallInvoker.Subscribe(typeof(ISvcToUiCallbacks), this);
            // SetCallback is not awaited, so StartAsync does not wait for it. A failure is only
            // logged in the continuation.
            m_signInHubRpc.SetCallback().ContinueWith(t =>
            {
                if (t.Exception != null)
                {
                    s_logger.Error(t.Exception, "SvcToUiHub has no access to the Windows service.");
                }
            });
        }

        private async void DownloadUserProfile()
        {
            try
            {
                // Skips the load if the proxy already exists. The subscription and proxy
                // assignment run before the first await, so the proxy is set by the time
                // StartAsync returns, even while the load is still pending.
                if (m_userProfileSvcRpc == null)
                {
                    m_langIpcClientCallInvoker.Subscribe(typeof(IUserProfileCallback), this);

                    m_userProfileSvcRpc = new UserProfileSvcClient(m_langIpcClientCallInvoker);
                    var userProfile = await m_userProfileSvcRpc.LoadProfile(new LoadProfileArgs
                    {
                        clientPid = Process.GetCurrentProcess().Id,
                        userProfileDir = DorlaTorProcess.GetAppDataDirectory(),
                    });

                    // Routes the loaded profile through the same handler the service calls, with
                    // syncedWithSdpc false. That handler is currently empty.
                    OnUserProfileChanged(new OnUserProfileChangedArgs()
                    {
                        userProfile = userProfile,
                        syncedWithSdpc = false
                    });
                }
            }
            catch (Exception ex)
            {
                s_logger.Error(ex, "Loading the user profile failed.");
            }
        }

        /// <summary>
        /// Will attempt to auto-login the user, will return true if login succeeded and false if login failed.
        /// </summary>
        /// <exception cref="IpcDisconnectedException"> If the service is shutdown/disconnected. </exception>
        public async Task<bool> AutoLoginAsync(int? pid = null)
        {
            // With no pid given, the current process id is sent, e.g. AutoLoginAsync() sends this
            // process's own id.
            var loginRetCode = await m_loginSvcRpc.AutoLogin(pid ?? Process.GetCurrentProcess().Id);

            return loginRetCode.LoginSucceeded;
        }

        /// <summary>
        /// Will attempt to implicit-login the user, will return true if login succeeded and false if login failed.
        /// </summary>
        /// <exception cref="IpcDisconnectedException"> If the service is shutdown/disconnected. </exception>
        public async Task<bool> ImplicitLoginAsync(string tenantId, string email, string apiKey)
        {
            // Tenant, email and API key travel together with the caller's pid in one LoginArgs.
            LoginArgs loginArgs = new LoginArgs()
            {
                clientPid = Process.GetCurrentProcess().Id,
                tenantId = tenantId,
                email = email,
                apiKey = apiKey,
            };

            var loginRetCode = await m_loginSvcRpc.ImplicitLogin(loginArgs);

            return loginRetCode.LoginSucceeded;
        }

        /// <summary>
        /// Uses LoginArgs with idToken in place of email and apiKey, sent through
        /// LoginWithImplicitToken.
        /// </summary>
        public async Task<bool> LoginWithTokenAsync(string token, string tenantId)
        {
            LoginArgs loginArgs = new LoginArgs()
            {
                clientPid = Process.GetCurrentProcess().Id,
                tenantId = tenantId,
                idToken = token,
            };

            var loginRetCode = await m_loginSvcRpc.LoginWithImplicitToken(loginArgs);

            return loginRetCode.LoginSucceeded;
        }

        /// <summary>
        /// Will log the current user out.
        /// </summary>
        /// <exception cref="IpcDisconnectedException"> If the service is shutdown/disconnected. </exception>
        public async Task LogoutAsync()
        {
            await m_loginSvcRpc.Logout(new LogoutNotification());
        }

        public async Task<LoginState> GetLoginStatusAsync()
        {
            return await m_loginSvcRpc.GetLoginStatus();
        }

        /// <summary>
        /// Will retrieve the list of VPN networks.
        /// </summary>
        /// <exception cref="IpcDisconnectedException"> If the service is shutdown/disconnected. </exception>
        public async Task<VpnNetworks> GetVpnNetworksAsync()
        {
            // Makes sure the VPN proxy and its callback registration exist before the call.
            SubscribeToVpnSvcCallbacks();
            var locations = await m_vpnSvcRpc.GetVpnNetworksList();
            return locations;
        }

        public async Task ConnectToNetworkAsync(string networkId)
        {
            SubscribeToVpnSvcCallbacks();

            // The protocol is read from the service-side profile on each connect, so this depends
            // on the profile proxy that StartAsync set up.
            var userProfile = await GetUserProfileAsync();
            var protocol = userProfile.ProtocolType;

            // isAutoLocation is false because a specific network id is requested.
            await m_vpnSvcRpc.ConnectVpn(new ConnectVpnArgs()
            {
                networkId = networkId,
                protocol = protocol,
                isAutoLocation = false,
            });
        }

        /// <summary>
        /// Connects to the given network and waits until the vpn service reports a connected state.
        /// </summary>
        /// <exception cref="IpcDisconnectedException">If connection to vpn service is lost.</exception>
        /// <exception cref="InvalidOperationException">If not connected within the service timeout.</exception>
        public async Task ConnectAndAwaitConnectedAsync(string networkId)
        {
            await ConnectToNetworkAsync(networkId);

            // TakeUntil ends the stream at an absolute deadline, e.g. now plus 30 s when the
            // timeout is 30. If no Connected state arrives before then, FirstAsync throws
            // InvalidOperationException. If the subject already holds Connected, the wait returns
            // at once.
            await GetVpnConnectionStateSubject()
                .TakeUntil(DateTimeOffset.UtcNow.AddSeconds(m_serviceTimeoutSec))
                .FirstAsync((state) => state == VPNConnectionState.Connected);
        }

        public async Task<VpnConnectionInfo> GetConnectionInfoAsync()
        {
            SubscribeToVpnSvcCallbacks();
            return await m_vpnSvcRpc.GetCurrentConnectionInfo();
        }

        public async Task DisconnectVpnAsync()
        {
            SubscribeToVpnSvcCallbacks();
            await m_vpnSvcRpc.DisconnectVpn(false);
        }

        /// <summary>
        /// Disconnects the vpn and waits until the vpn service reports a disconnected state.
        /// </summary>
        /// <exception cref="IpcDisconnectedException">If connection to vpn service is lost.</exception>
        public async Task DisconnectAndAwaitDisconnectedAsync()
        {
            // Seeds the subject with the service's real state before disconnecting. Without this,
            // a stale Disconnected value, such as the initial one, would satisfy the wait below
            // immediately.
            var currentInfo = await GetConnectionInfoAsync();
            GetVpnConnectionStateSubject().OnNext(currentInfo.ConnectionState);
            await DisconnectVpnAsync();

            await GetVpnConnectionStateSubject()
                .TakeUntil(DateTimeOffset.UtcNow.AddSeconds(m_serviceTimeoutSec))
                .FirstAsync((state) => state == VPNConnectionState.Disconnected);
        }

        /// <summary>
        /// Downloads the latest agent update and runs its installer, returns true if the installer was executed successfully.
        /// </summary>
        public async Task<bool> DownloadAndInstallUpdateAsync()
        {
            // Subscribes to update callbacks only for the length of the download; the progress
            // handler is empty.
            m_langIpcClientCallInvoker.Subscribe(typeof(IAgentUpdatesCallback), this);
            // Deletes any installer downloaded earlier before starting a new download.
            await m_langIpcClientCallInvoker.ExecuteCallAsync(typeof(IAgentUpdatesSvc), "DeleteDownloadedInstaller");

            s_logger.Trace("Start Download");
            var result = await m_langIpcClientCallInvoker.ExecuteCallAsync<bool>(typeof(IAgentUpdatesSvc), "StartDownloadUpdateTask", false);
            s_logger.Trace("Download completed");
            // Unsubscribes as soon as the download result is known, before the installer runs.
            m_langIpcClientCallInvoker.Unsubscribe(typeof(IAgentUpdatesCallback), this);

            // The installer runs only when the download reported true. Otherwise false is returned
            // unchanged.
            if (result)
            {
                result = await m_langIpcClientCallInvoker.ExecuteCallAsync<bool>(typeof(IAgentUpdatesSvc), "ExecuteInstaller");
            }

            return result;
        }

        /// <exception cref="IpcDisconnectedException">If the service is shutdown/disconnected.</exception>
        /// <returns></returns>
        public async Task<UserProfile> GetUserProfileAsync()
        {
            // Uses the profile proxy created in DownloadUserProfile, so StartAsync must have run
            // first.
            var userProfile = await m_userProfileSvcRpc.GetUserProfile();
            return userProfile;
        }

        /// <summary>
        /// Will Update the profile
        /// </summary>
        /// <param name="profile">New User Profile</param>
        /// <exception cref="IpcDisconnectedException">If the service is shutdown/disconnected.</exception>
        public async Task UpdateUserProfileAsync(UserProfile profile)
        {
            await m_userProfileSvcRpc.UpdateUserProfile(profile);
        }

        /// <summary>
        /// Empty handlers only satisfy the callback interfaces. Only the handlers with bodies
        /// change state or produce output.
        /// </summary>
        public void OnSecurityCheckCompleted(OnSecurityCheckCompletedArgs args) { }
        public void OnAppConfigReceived(SdpAppConfig args) { }
        public void OnCanChangeNetworksChanged(bool changeNetworksAllowed) { }
        /// <summary>
        /// Forwards each service connection state to ServiceConnectionChanges subscribers.
        /// </summary>
        public void OnSdpServiceConnectionUpdate(OnSdpServiceConnectionUpdateArgs args) { ServiceConnectionChanges.OnNext(args.sdpServiceConnectionState); }
        public void OnSdpServiceConnectionError() { }
        public void OnSecurityCheckStatusChanged(SecurityCheckStatus securityCheckStatus) { }
        public void OnSwgEnabledChanged(bool swgEnabled) { }
        public void OnUserProfileChanged(OnUserProfileChangedArgs args) { }
        /// <summary>
        /// Feeds the sign-in status subject, so its value tracks the service's latest report.
        /// </summary>
        public void OnLoginStatusChanged(LoginState loginState) { GetSignInStatusSubject().OnNext(loginState.Status); }
        public void OnInstallationRelatedError(string error, string details) { }
        public void OnSignOutStart() { }
        public void OnSignOut(LogoutNotification notification) { }
        public void OnConnectionError(ConnectionErrorType errorType) { }
        /// <summary>
        /// This is the only callback that drives the VPN state subject that the await-style connect
        /// and disconnect methods watch.
        /// </summary>
        public void OnConnectionStateChanged(VpnConnectionInfo connectionInfo) { GetVpnConnectionStateSubject().OnNext(connectionInfo.ConnectionState); }
        public void OnVpnNetworksChanged(OnVpnNetworksChangedArgs args) { }
        public void OnDeferredVpnNetworkRemoval(OnDeferredVpnNetworkRemovalArgs args) { }
        public void OnChannelUpdate(OnChannelUpdateArgs args) { }
        public void OnNetworkConnectivityChanged(ConnectivityState connectivityState) { }
        public void OnSdpChannelRecoveryBegan() { }
        public void OnSdpChannelRecoveryEnded() { }
        public void OnSdpChannelRecoveryExhausted() { }
        /// <summary>
        /// Writes the title and both message parts to the console, separated by CRLF, with no
        /// trailing line break.
        /// </summary>
        public void OnNotificationToUser(UserNotification notification) { Console.Write($"{notification.Title}\r\n{notification.MessagePt1}\r\n{notification.MessagePt2}"); }
        public void OnTrustedNetworkConnectionChanged(bool isConnected) { }
        public void OnDowloadProgress(short percentage) { }
    }
}
