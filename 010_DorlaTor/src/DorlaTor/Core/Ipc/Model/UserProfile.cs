namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// User settings kept by the service and edited by the clients. A setting held in a UserProfileSetting can be enforced by the administrator, and then the user cannot change it.
/// </summary>
public class UserProfile
{
    public string TenantId { get; set; }

    public string UserID { get; set; }

    public string UserName { get; set; }

    public string UserFirstName { get; set; }

    public string UserLastName { get; set; }

    public string SessionId { get; set; }

    public string ProtectedSdpSession { get; set; }

    /// <summary>
    /// The stored session's text, unprotected; null when none is stored.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public string SdpSession => string.IsNullOrEmpty(ProtectedSdpSession) ? null : DorlaTor.Core.Misc.StringProtection.Unprotect(ProtectedSdpSession);

    /// <summary>
    /// The SDP session secret (tunnel user name and password), protected as stored.
    /// </summary>
    public string ProtectedSessionSecretUserName { get; set; }

    public string ProtectedSessionSecretPassword { get; set; }

    [Newtonsoft.Json.JsonIgnore]
    public string SessionSecretUserName => string.IsNullOrEmpty(ProtectedSessionSecretUserName) ? null : DorlaTor.Core.Misc.StringProtection.Unprotect(ProtectedSessionSecretUserName);

    [Newtonsoft.Json.JsonIgnore]
    public string SessionSecretPassword => string.IsNullOrEmpty(ProtectedSessionSecretPassword) ? null : DorlaTor.Core.Misc.StringProtection.Unprotect(ProtectedSessionSecretPassword);

    public bool QuickLoginEnabled { get; set; }

    public DateTime LastSyncedDateTimeUtc { get; set; }

    public ProtocolType ProtocolType { get; set; }

    public UserProfileSetting<ProtocolType> DefaultProtocol { get; set; }

    public string LastUsedNetworkId { get; set; }

    /// <summary>
    /// Most recent first.
    /// </summary>
    public List<string> LastLocations { get; set; } = new List<string>();

    public List<string> TrustedWifiNetworks { get; set; }

    /// <summary>
    /// The trusted wired networks and trusted web servers of the tenant's policy (the service's
    /// settings entries); the client only tells whether there are any.
    /// </summary>
    public List<DorlaTor.Service.TrustedWiredNetworkSetting> TrustedWiredNetworks { get; set; }

    public List<DorlaTor.Service.TrustedWebServer> TrustedWebServers { get; set; }

    public bool DisableSignOut { get; set; }

    public SignOutOnIdleSettings SignOutOnIdle { get; set; }

    public bool StartMinimized { get; set; }

    public bool AllowLocalPrinterConnections { get; set; }

    public bool IsFirstStart { get; set; }

    public string PreviousLaunchVersion { get; set; }

    public UserProfileSetting<bool> AlwaysOnEnabled { get; set; }

    public UserProfileSetting<bool> KillSwitch { get; set; }

    public UserProfileSetting<bool> DnsLeakFix { get; set; }

    public UserProfileSetting<bool> BlockLanWhenConnectedToVpn { get; set; }

    public UserProfileSetting<bool> MtuDetectionEnabled { get; set; }

    public UserProfileSetting<bool> ConnectOnLaunch { get; set; }

    public UserProfileSetting<bool> AutoStart { get; set; }

    public UserProfileSetting<bool> NotifyVPNStateChange { get; set; }

    public UserProfileSetting<bool> ShowIASecurityNotifications { get; set; }

    public UserProfileSetting<bool> AutomaticUpdates { get; set; }

    public UserProfileSetting<bool> ForcedUpdate { get; set; }

    public UserProfileSetting<bool> AutoWifiSecurity { get; set; }

    public UserProfileSetting<bool> TrustedWifi { get; set; }

    public UserProfileSetting<bool> TrustedWiFiNetworksLocked { get; set; }

    public UserProfileSetting<bool> TrustedWiredNetworksEnabled { get; set; }

    public UserProfileSetting<bool> ExtensiveLogsCollection { get; set; }

    public UserProfileSetting<bool> HiddenResetAgentButton { get; set; }

    public UserProfileSetting<bool> BlockUninstall { get; set; }

    public UserProfileSetting<bool> AntiTampering { get; set; }
}
