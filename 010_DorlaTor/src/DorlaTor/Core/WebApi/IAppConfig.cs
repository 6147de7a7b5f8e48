using System;
using System.Collections.Generic;

namespace DorlaTor.Core.WebApiInterface
{
    /// <summary>
    /// The application configuration that the backend pushes with the global configuration:
    /// versions and update links, support links and the resolvers the VPN uses.
    /// </summary>
    public interface IAppConfig
    {
        string LatestVersion { get; }

        DateTime? LatestVersionDateTimeUTC { get; }

        string LiveChatUrl { get; }

        bool HideLiveChatUrl { get; }

        string KnowledgeBaseUrl { get; }

        bool HideKnowledgeBase { get; }

        List<DorlaTor.Core.API.SupportPhoneEntry> SupportPhones { get; }

        bool HideSupportPhones { get; }

        string PrimaryNetworkIpResolver { get; }

        string SecondaryNetworkIpResolver { get; }

        string OpenVpnConfigTemplate { get; }

        int LatencyMeasurementPollingInterval { get; }

        string UpgradeUrl { get; }

        string MyAccountUrl { get; }

        string InviteFriendsUrl { get; }

        /// <summary>The key the admin confirmation codes are made from (quit or sign out under Always-On).</summary>
        string TrueAlwaysOnConfirmationPresharedKey { get; }

        string GetLinkAutoUpdate();

        string GetInstallerDownloadLink();
    }
}
