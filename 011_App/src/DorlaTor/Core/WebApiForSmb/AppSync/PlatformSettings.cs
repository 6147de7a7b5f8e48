using DorlaTor.Core.WebApiInterface;
using DorlaTor.Service;
using Newtonsoft.Json;

namespace DorlaTor.Core.WebApiForSmb.AppSync
{
    /// <summary>
    /// The settings the administrator sets for the agent on the platform, each with whether the
    /// client must take it. A setting the platform does not send is null. It names the service's
    /// trusted server settings, so it stands in 011.
    /// </summary>
    public class PlatformSettings
    {
        [JsonProperty("defaultProtocol")]
        public PlatformSetting<string> DefaultProtocol { get; set; }

        [JsonProperty("forcedUpdate")]
        public PlatformSetting<bool> ForcedUpdate { get; set; }

        [JsonProperty("automaticUpdates")]
        public PlatformSetting<bool> AutomaticUpdates { get; set; }

        [JsonProperty("alwaysOn")]
        public PlatformSetting<bool> AlwaysOn { get; set; }

        [JsonProperty("disableSignOut")]
        public PlatformSetting<bool> DisableSignOut { get; set; }

        [JsonProperty("signOutOnIdle")]
        public PlatformSetting<DorlaTor.Core.Ipc.Model.SignOutOnIdleSettings> SignOutOnIdle { get; set; }

        [JsonProperty("blockUninstall")]
        public PlatformSetting<bool> BlockUninstall { get; set; }

        [JsonProperty("antiTampering")]
        public PlatformSetting<bool> AntiTampering { get; set; }

        [JsonProperty("automaticWiFiSecurity")]
        public PlatformSetting<bool> AutomaticWiFiSecurity { get; set; }

        [JsonProperty("showIASecurityNotifications")]
        public PlatformSetting<bool> ShowIASecurityNotifications { get; set; }

        [JsonProperty("killSwitch")]
        public PlatformSetting<bool> KillSwitch { get; set; }

        [JsonProperty("blockLanWhenConnectedToVpn")]
        public PlatformSetting<bool> BlockLanWhenConnectedToVpn { get; set; }

        [JsonProperty("dnsLeakStub")]
        public PlatformSetting<bool> DnsLeakStub { get; set; }

        [JsonProperty("mtuDetectionEnabled")]
        public PlatformSetting<bool> MtuDetectionEnabled { get; set; }

        [JsonProperty("trustedSSIDs")]
        public PlatformSetting<string[]> TrustedSSIDs { get; set; }

        [JsonProperty("trustedWiredNetworks")]
        public PlatformSetting<TrustedWiredNetworkSetting[]> TrustedWiredNetworks { get; set; }

        [JsonProperty("trustedWiredNetworksEnabled")]
        public PlatformSetting<bool> TrustedWiredNetworksEnabled { get; set; }

        [JsonProperty("trustedWebServers")]
        public PlatformSetting<TrustedWebServer[]> TrustedWebServers { get; set; }

        [JsonProperty("hiddenResetAgentButton")]
        public PlatformSetting<bool> HiddenResetAgentButton { get; set; }

        [JsonProperty("notifyConnectDisconnect")]
        public PlatformSetting<bool> NotifyConnectDisconnect { get; set; }

        [JsonProperty("connectOnLaunch")]
        public PlatformSetting<bool> ConnectOnLaunch { get; set; }

        /// <summary>
        /// Keep-alive probes on the SDP channel.
        /// </summary>
        [JsonProperty("keepaliveProbes")]
        public PlatformSetting<int> KeepaliveProbes { get; set; }

        /// <summary>
        /// Keep-alive timeout on the SDP channel.
        /// </summary>
        [JsonProperty("keepaliveTimeout")]
        public PlatformSetting<int> KeepaliveTimeout { get; set; }
    }
}
