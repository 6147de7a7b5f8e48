using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DorlaTor.Core.FeatureFlags
{
    /// <summary>
    /// Holds the flags from the global configuration's feature-flag set (the keys the service
    /// subscribes to) and from the service's flag callbacks.
    /// </summary>
    public class FeatureFlagService : IFeatureFlagService
    {
        private const string UserGuideSupportHide = "ffKey.agent.support.hide.user.guide";
        private const string LiveChatSupportHide = "ffKey.agent.support.hide.live.chat";
        private const string PhoneNumbersSupportHide = "ffKey.agent.support.hide.phone.numbers";
        private const string StatisticsFlagKey = "ffKey.agent.statistics.enable";

        public static FeatureFlagService Default { get; } = new FeatureFlagService();

        private bool hideUserGuideSupport;
        private bool hideLiveChatSupport;
        private bool hidePhoneNumberSupport;
        private bool statisticsPageEnabled;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool HideUserGuideSupport
        {
            get => hideUserGuideSupport;
            set => Set(ref hideUserGuideSupport, value);
        }

        public bool HideLiveChatSupport
        {
            get => hideLiveChatSupport;
            set => Set(ref hideLiveChatSupport, value);
        }

        public bool HidePhoneNumberSupport
        {
            get => hidePhoneNumberSupport;
            set => Set(ref hidePhoneNumberSupport, value);
        }

        public bool StatisticsPageEnabled
        {
            get => statisticsPageEnabled;
            set => Set(ref statisticsPageEnabled, value);
        }

        public void UpdateFeatureFlags(HashSet<string> featureFlags)
        {
            HideUserGuideSupport = featureFlags.Contains(UserGuideSupportHide);
            HideLiveChatSupport = featureFlags.Contains(LiveChatSupportHide);
            HidePhoneNumberSupport = featureFlags.Contains(PhoneNumbersSupportHide);
            StatisticsPageEnabled = featureFlags.Contains(StatisticsFlagKey);
        }

        private void Set(ref bool field, bool value, [CallerMemberName] string propertyName = null)
        {
            if (field == value)
            {
                return;
            }
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
