using System.Collections.Generic;

namespace DorlaTor.Core.Configuration
{
    /// <summary>
    /// The tenant-wide configuration that the backend pushes over the SDP channel: support links,
    /// the agent-configuration endpoint and check interval, policy switches and the feature flags
    /// turned on for the tenant.
    /// </summary>
    public class GlobalConfig : ConfigBase
    {
        public string AgentConfigEndpointUrl { get; set; }

        public int AgentConfigCheckInterval { get; set; }

        public string LatestVersion { get; set; }

        public string LiveChatUrl { get; set; }

        public bool HideLiveChatUrl { get; set; }

        public string KnowledgeBaseUrl { get; set; }

        public bool HideKnowledgeBase { get; set; }

        public List<DorlaTor.Core.API.SupportPhoneEntry> SupportPhones { get; set; }

        public bool HideSupportPhones { get; set; }

        public string TrueAlwaysOnConfirmationPresharedKey { get; set; }

        public bool? SwitchUserDetectionEnabled { get; set; }

        public bool PreLoginTunnelEnabled { get; set; }

        public bool? ChinaLicense { get; set; }

        public string SwgCuAddress { get; set; }

        public SsoConfig Sso { get; set; }

        public HashSet<string> FeatureFlags { get; set; }
    }
}
