using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Sdp;

namespace DorlaTor.Core.Ipc.Client;

/// <summary>
/// Callbacks the agent service sends to the desktop client and the command-line client.
/// </summary>
public interface ISvcToUiCallbacks
{
    void OnAppConfigReceived(SdpAppConfig config);

    void OnCanChangeNetworksChanged(bool canChangeNetworks);

    void OnSdpServiceConnectionUpdate(OnSdpServiceConnectionUpdateArgs args);

    void OnSdpServiceConnectionError();

    void OnSecurityCheckStatusChanged(SecurityCheckStatus status);

    void OnSwgEnabledChanged(SwgStateAndError swgStateAndError);

    void OnChannelUpdate(OnChannelUpdateArgs args);

    void OnNetworkConnectivityChanged(ConnectivityState connectivityState);

    void OnSdpChannelRecoveryBegan();

    void OnSdpChannelRecoveryEnded();

    void OnNotificationToUser(UserNotification notification);

    void OnTrustedNetworkConnectionChanged(bool connected);

    void OnTrustedWifiNetworksEnabled(bool enabled);

    void OnAutoWifiSecuritySignInRequired();

    void OnSignOutStart();

    void OnSignOut(LogoutNotification notification);

    void AutoLogoutAct(bool isIdleLogout = false);

    void BreakPipe();

    void OnLogsCollectionStatus(string status);

    void OnLogsCollectionCompleted(LogsCollectionCompletedArgs args);

    void OnUiExitRequested();

    void OnUserGuideSupportFlagChanged(bool isEnabled);

    void OnLiveChatSupportFlagChanged(bool isEnabled);

    void OnPhoneNumbersSupportFlagChanged(bool isEnabled);

    // The callbacks below are not handled by every client; a client that does not handle one
    // ignores it.

    void OnSecurityCheckCompleted(OnSecurityCheckCompletedArgs args)
    {
    }

    void OnLocationAccessRequired()
    {
    }

    void OnLogsCollectionFlagChanged(bool isEnabled)
    {
    }

    void OnStatisticsPageFlagChanged(bool isEnabled)
    {
    }

    void OnLogLevelChanged(string severity)
    {
    }

    void OnEnvironmentChanged()
    {
    }

    void OnNetworkIdentityChanged()
    {
    }

    void OnSessionExpiring(SessionExpiringNotification notification)
    {
    }

    void OnSsoReLoginRequired()
    {
    }
}
