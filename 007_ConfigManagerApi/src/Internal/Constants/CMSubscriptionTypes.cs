using ConfigManagerApi.Constants;

namespace ConfigManagerApi.Internal.Constants
{
    /// <summary>
    /// Subscription type identifiers.
    /// </summary>
    public static class CMSubscriptionTypeIds
    {
        /// <summary>
        /// Fixed identifier shared with the native service for change notifications.
        /// </summary>
        public static readonly Guid CM_SUBSCRIPTION_ON_CHANGED = new("434D7375-6200-4F6E-4368-616E67656400");
    }

    /// <summary>
    /// Subscription types defined within the Config Manager system.
    /// </summary>
    public static class CMSubscriptionTypes
    {
        /// <summary>
        /// Gets the GUID corresponding to the specified subscription type.
        /// </summary>
        /// <param name="subscriptionType">Source type for the CM subscription type.</param>
        public static Guid GetGuid(CMSubscriptionType subscriptionType) => _subscriptionTypeToGuid[subscriptionType];

        /// <summary>
        /// Gets the subscription type corresponding to the specified GUID.
        /// </summary>
        public static CMSubscriptionType? GetSubscriptionType(Guid guid)
        {
            // An unknown GUID returns null; GetGuid throws for any type that has no entry in the
            // map.
            foreach (KeyValuePair<CMSubscriptionType, Guid> kvp in _subscriptionTypeToGuid)
            {
                if (kvp.Value == guid) return kvp.Key;
            }
            return null;
        }

        private static readonly Dictionary<CMSubscriptionType, Guid> _subscriptionTypeToGuid = new()
        {
            { CMSubscriptionType.OnChanged, CMSubscriptionTypeIds.CM_SUBSCRIPTION_ON_CHANGED }
        };
    }
}
