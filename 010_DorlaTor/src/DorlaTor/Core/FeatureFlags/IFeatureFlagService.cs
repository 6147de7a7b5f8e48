using System.Collections.Generic;
using System.ComponentModel;

namespace DorlaTor.Core.FeatureFlags
{
    /// <summary>
    /// The backend feature flags the desktop client shows or hides parts by; raises PropertyChanged
    /// when one changes.
    /// </summary>
    public interface IFeatureFlagService : INotifyPropertyChanged
    {
        bool HideUserGuideSupport { get; set; }

        bool HideLiveChatSupport { get; set; }

        bool HidePhoneNumberSupport { get; set; }

        bool StatisticsPageEnabled { get; set; }

        void UpdateFeatureFlags(HashSet<string> featureFlags);
    }
}
