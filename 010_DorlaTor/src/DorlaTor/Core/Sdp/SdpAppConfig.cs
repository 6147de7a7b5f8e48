using DorlaTor.Core.WebApiInterface;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DorlaTor.Core.Sdp
{
    /// <summary>
    /// The application configuration as the SDP global configuration carries it (read from the
    /// same JSON as the global configuration) and as the service hands it to the client.
    /// </summary>
    public class SdpAppConfig : IAppConfig
    {
        public string LatestVersion { get; set; }

        public DateTime? LatestVersionDateTimeUTC { get; set; }

        public string LiveChatUrl { get; set; }

        public bool HideLiveChatUrl { get; set; }

        public string KnowledgeBaseUrl { get; set; }

        public bool HideKnowledgeBase { get; set; }

        public List<DorlaTor.Core.API.SupportPhoneEntry> SupportPhones { get; set; }

        public bool HideSupportPhones { get; set; }

        public string PrimaryNetworkIpResolver { get; set; }

        public string SecondaryNetworkIpResolver { get; set; }

        public string OpenVpnConfigTemplate { get; set; }

        public int LatencyMeasurementPollingInterval { get; set; }

        public string UpgradeUrl { get; set; }

        public string MyAccountUrl { get; set; }

        public string InviteFriendsUrl { get; set; }

        public string TrueAlwaysOnConfirmationPresharedKey { get; set; }

        public string AutoUpdateUrl { get; set; }

        public string InstallerDownloadUrl { get; set; }

        public string GetLinkAutoUpdate()
        {
            return AutoUpdateUrl;
        }

        public string GetInstallerDownloadLink()
        {
            return InstallerDownloadUrl;
        }
    }
}
