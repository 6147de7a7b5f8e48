/*
 * Public enumerations that API calls use to pick a configuration, a subscription trigger, a
 * key-value domain or an event kind, plus the subscription ID value that signals failure.
 */
using System.Linq;

namespace ConfigManagerApi.Constants
{
    public enum CMConfigurationSource
    {
        SDPV1Global,
        SDPV2Global,
        Global,
        SDPV1Swg,
        SDPV2Swg,
        Swg,
        SDPV1UserProfile,
        SDPV2UserProfile,
        UserProfile,
        SDPV1DpcPolicy,
        SDPV2DpcPolicy,
        DpcPolicy,
        ChinaDetectionCache,
        SDPV1AccountState,
        AccountState,
        SDPV1UserState,
        UserState,
        SDPV1SessionSecrets,
        SessionSecrets,
        SDPV1ChannelState,
        ChannelState
    }

    public enum CMSubscriptionType
    {
        OnChanged
    }

    public static class CMSubscription
    {
        /// <summary>
        /// subscribe returns this value instead of an ID when it fails, so a valid subscription ID
        /// can never be zero.
        /// </summary>
        public const ulong SUBSCRIPTION_ID_ERROR = 0;
    }

    public enum CMKeyValueDomain
    {
        Global,
        Device,
        Tenant,
        User
    }

    /// <summary>
    /// Helps map constants from C++ to C#
    /// </summary>
    public enum CMEvent
    {
        Incident
    }
}
