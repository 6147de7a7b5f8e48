/*
 * Declares the application host contract: three events for log-collection status, completion and
 * configuration changes; get-only accessors for image loading, logs cleanup, IPC and the service
 * clients; task-returning queries for IP, Wi-Fi, configuration and network state; and a set of
 * void On... callbacks that each take one notification. UserProfileAppService is the only member
 * with a setter.
 */
using ImageCaching;
using DorlaTor.Imaging;
using DorlaTor.Core;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.NamedPipesIpc.Responses;
using DorlaTor.Core.SupportTools;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Ipc.Client;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UserProfileSync;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.SwgAlwaysOn;
using ChangeLanguageRequest = DorlaTor.Core.Ipc.Service.ChangeLanguageRequest;

namespace AppHostContracts
{
    public interface IAppServices
    {
        /// <summary>
        /// Its type is the nested delegate declared below, so code outside refers to it as
        /// IAppServices.LogsCollectionStatusHandler.
        /// </summary>
        event LogsCollectionStatusHandler UpdateLogsCollectionStatus;
        event LogsCollectionCompletedHandler LogsCollectionCompletedStatus;
        /// <summary>
        /// Subscribers receive the new IAppConfig instance as the argument.
        /// </summary>
        event Action<IAppConfig> AppConfigChanged;
        IImageLoader ImageProvider { get; }
        ImageCache ImagesCache { get; }
        UserProfileSyncClient UserProfileAppService { get; set; }
        /// <summary>
        /// These delegates are nested inside the interface, so their full names carry the
        /// IAppServices prefix.
        /// </summary>
        public delegate void LogsCollectionCompletedHandler(LogsCollectionCompletedArgs statusArgs);
        public delegate void LogsCollectionStatusHandler(string status);
        LogsCleaner LogsCleaner { get; }
        IIpcClient IpcClient { get; }
        IClientCallInvoker IpcCallInvoker { get; }

        #region Services

        IServiceConfigSvc ServiceConfigSvc { get; }
        IVpnSvc VpnSvc { get; }
        ILoginSvc LoginSvc { get; }
        SvcClientFactory SvcClientFactory { get; }

        #endregion

        void OnQuit();
        void OnSignOutStart();
        /// <summary>
        /// Task-returning variant of OnSignOutStart, so a caller can await it.
        /// </summary>
        Task OnSignOutStartInternal();
        Task<GeoIpResult> GetAgentPublicIp();
        /// <summary>
        /// The element type is fully qualified because no using brings in the Wifi namespace.
        /// </summary>
        Task<List<DorlaTor.Core.Ipc.Model.Wifi.WifiAccessPoint>> GetAvailableAccessPoints();
        Task<GlobalConfig> GetGlobalConfig();
        Task<UserConfig> GetUserConfig(string userEmail);
        /// <summary>
        /// ChangeLanguageRequest resolves through the alias at the top to the Ipc.Service type.
        /// </summary>
        Task<UserConfig> UpdateUserLanguageConfigAsync(ChangeLanguageRequest changeLanguageRequest);
        Task<bool> GetSwgIsEnabled();
        Task<bool> GetIsConnectedToTrustedNetwork();
        void StartLogCollection(CollectLogsRequest request, LogsCollectionMode type);
        void CancelLogCollection();
        void OnSignOut(LogoutNotification reason);
        Task OnSignOutInternal(LogoutNotification reason);
        /// <summary>
        /// Its signature matches LogsCollectionCompletedHandler, and OnLogsCollectionStatus matches
        /// LogsCollectionStatusHandler, so either can be attached to the matching event.
        /// </summary>
        void OnLogsCollectionCompleted(LogsCollectionCompletedArgs statusArgs);

        void OnLogsCollectionStatus(string status);

        void OnAppConfigReceived(SdpAppConfig sdpAppConfig);

        void AutoLogoutAct(bool isOnInit = false);
        void OnCanChangeNetworksChanged(bool canChangeNetworks);
        void OnSdpServiceConnectionUpdate(OnSdpServiceConnectionUpdateArgs args);
        void OnSdpServiceConnectionError();
        void OnSecurityCheckStatusChanged(SecurityCheckStatus status);
        void OnSwgEnabledChanged(SwgStateAndError enableChangeStatus);
        void OnChannelUpdate(OnChannelUpdateArgs update);
        void OnNetworkConnectivityChanged(ConnectivityState state);
        void OnSdpChannelRecoveryBegan();
        void OnSdpChannelRecoveryEnded();
        void OnNotificationToUser(UserNotification notification);
        void OnTrustedNetworkConnectionChanged(bool isTrustedNetwork);
        void OnTrustedWifiNetworksEnabled(bool isTrustedWifiNetworksEnabled);
        void StartServiceIfNeeded(bool startIpcClientAnyhow = false);
        void RestartAgent();
        void BreakPipe();
        void OnAutoWifiSecuritySignInRequired();
    }
}
