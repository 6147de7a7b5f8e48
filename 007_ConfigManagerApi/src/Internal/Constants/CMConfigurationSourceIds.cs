using ConfigManagerApi.Constants;

namespace ConfigManagerApi.Internal.Constants
{
    /// <summary>
    /// Configuration source identifiers.
    /// </summary>
    public static class CMConfigurationSourceIds
    {
        // Sdp V1 and V2 configuration ids, internal.
        public static readonly Guid CM_CONFIG_ID_SDPV1_GLOBAL = new("434D6366-6700-5344-5076-31476C6F626C");
        /// <summary>
        /// These GUIDs are fixed identifiers shared with the native service; changing any value
        /// breaks the mapping for that source.
        /// </summary>
        public static readonly Guid CM_CONFIG_ID_SDPV2_GLOBAL = new("434D6366-6700-5344-5076-32476C6F626C");
        // Open source configuration ids.
        public static readonly Guid CM_CONFIG_ID_GLOBAL = new("434D6366-6700-476C-6F62-616C00000000");

        // Sdp V1 and V2 configuration ids, internal.
        public static readonly Guid CM_CONFIG_ID_SDPV1_SWG = new("434D6366-6700-5344-5076-315377670000");
        /// <summary>
        /// Each source family has a V1 id, a V2 id and a plain id, and each is a separate
        /// dictionary entry.
        /// </summary>
        public static readonly Guid CM_CONFIG_ID_SDPV2_SWG = new("434D6366-6700-5344-5076-325377670000");
        // SWG configuration ids.
        public static readonly Guid CM_CONFIG_ID_SWG = new("434D6366-6700-5377-6700-000000000000");

        // Sdp V1 and V2 configuration ids, internal.
        public static readonly Guid CM_CONFIG_ID_SDPV1_USER_PROFILE = new("434D6366-6700-5344-5076-315573725066");
        /// <summary>
        /// All ids must stay distinct, because GetSource returns the first entry whose GUID
        /// matches.
        /// </summary>
        public static readonly Guid CM_CONFIG_ID_SDPV2_USER_PROFILE = new("434D6366-6700-5344-5076-325573725066");
        // User profile configuration ids.
        public static readonly Guid CM_CONFIG_ID_USER_PROFILE = new("434D6366-6700-5573-7250-666C00000000");

        // Sdp V1 and V2 configuration ids, internal.
        public static readonly Guid CM_CONFIG_ID_SDPV1_DPC_POLICY = new("434D6366-6700-5344-5076-31447063506C");
        /// <summary>
        /// Sources are kept in groups of V1, V2 and plain entries; a new source needs a GUID here
        /// and an entry in _configSourceToGuid.
        /// </summary>
        public static readonly Guid CM_CONFIG_ID_SDPV2_DPC_POLICY = new("434D6366-6700-5344-5076-32447063506C");
        // Configuration ids for DPC policy.
        public static readonly Guid CM_CONFIG_ID_DPC_POLICY = new("434D6366-6700-4470-6350-6C6379000000");

        // China detection cache.
        public static readonly Guid CM_CONFIG_ID_CHINA_DETECTION_CACHE = new("434D6366-6700-4368-6E44-746343616368");

        // Sdp V1 configuration ids, internal.
        public static readonly Guid CM_CONFIG_ID_SDPV1_ACCOUNT_STATE = new("434D6366-6700-5344-5076-314163635374");
        // Account state related configuration ids
        public static readonly Guid CM_CONFIG_ID_ACCOUNT_STATE = new("434D6366-6700-4163-6353-746174650000");

        // Sdp V1 configuration ids, internal.
        public static readonly Guid CM_CONFIG_ID_SDPV1_USER_STATE = new("434D6366-6700-5344-5076-315573725374");
        // User state configuration id.
        public static readonly Guid CM_CONFIG_ID_USER_STATE = new("434D6366-6700-5573-6572-537461746500");

        // Sdp V1 configuration ids, internal.
        public static readonly Guid CM_CONFIG_ID_SDPV1_SESSION_SECRETS = new("434D6366-6700-5344-5076-315365735363");
        // Session secrets configuration ids.
        public static readonly Guid CM_CONFIG_ID_SESSION_SECRETS = new("434D6366-6700-5365-7353-656372657400");

        // Sdp V1 configuration ids, internal.
        public static readonly Guid CM_CONFIG_ID_SDPV1_CHANNEL_STATE = new("434D6366-6700-5344-5076-3143686E5374");
        // TLS channel state configuration ids.
        public static readonly Guid CM_CONFIG_ID_CHANNEL_STATE = new("434D6366-6700-4368-6E53-746174650000");
    }

    /// <summary>
    /// Maps configuration sources to their identifiers.
    /// </summary>
    public static class CMConfigurations
    {
        /// <summary>
        /// Gets the GUID corresponding to the specified configuration source.
        /// </summary>
        public static Guid GetGuid(CMConfigurationSource source) => _configSourceToGuid[source];

        /// <summary>
        /// Gets the configuration source corresponding to the specified GUID.
        /// </summary>
        public static CMConfigurationSource? GetSource(Guid guid)
        {
            // Reverse lookup is a linear scan, which is enough for about twenty entries; a GUID
            // with no entry gives null instead of throwing.
            foreach (var kvp in _configSourceToGuid)
            {
                if (kvp.Value == guid)
                    return kvp.Key;
            }

            return null;
        }

        /// <summary>
        /// GetGuid indexes this map directly, so a source with no entry here throws
        /// KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<CMConfigurationSource, Guid> _configSourceToGuid = new()
        {
            {CMConfigurationSource.SDPV1Global,          CMConfigurationSourceIds.CM_CONFIG_ID_SDPV1_GLOBAL},
            {CMConfigurationSource.SDPV2Global,          CMConfigurationSourceIds.CM_CONFIG_ID_SDPV2_GLOBAL},
            {CMConfigurationSource.Global,               CMConfigurationSourceIds.CM_CONFIG_ID_GLOBAL},
            {CMConfigurationSource.SDPV1Swg,             CMConfigurationSourceIds.CM_CONFIG_ID_SDPV1_SWG},
            {CMConfigurationSource.SDPV2Swg,             CMConfigurationSourceIds.CM_CONFIG_ID_SDPV2_SWG},
            {CMConfigurationSource.Swg,                  CMConfigurationSourceIds.CM_CONFIG_ID_SWG},
            {CMConfigurationSource.SDPV1UserProfile,     CMConfigurationSourceIds.CM_CONFIG_ID_SDPV1_USER_PROFILE},
            {CMConfigurationSource.SDPV2UserProfile,     CMConfigurationSourceIds.CM_CONFIG_ID_SDPV2_USER_PROFILE},
            {CMConfigurationSource.UserProfile,          CMConfigurationSourceIds.CM_CONFIG_ID_USER_PROFILE},
            {CMConfigurationSource.SDPV1DpcPolicy,       CMConfigurationSourceIds.CM_CONFIG_ID_SDPV1_DPC_POLICY},
            {CMConfigurationSource.SDPV2DpcPolicy,       CMConfigurationSourceIds.CM_CONFIG_ID_SDPV2_DPC_POLICY},
            {CMConfigurationSource.DpcPolicy,            CMConfigurationSourceIds.CM_CONFIG_ID_DPC_POLICY},
            {CMConfigurationSource.ChinaDetectionCache,  CMConfigurationSourceIds.CM_CONFIG_ID_CHINA_DETECTION_CACHE},
            {CMConfigurationSource.SDPV1AccountState,    CMConfigurationSourceIds.CM_CONFIG_ID_SDPV1_ACCOUNT_STATE},
            {CMConfigurationSource.AccountState,         CMConfigurationSourceIds.CM_CONFIG_ID_ACCOUNT_STATE},
            {CMConfigurationSource.SDPV1UserState,       CMConfigurationSourceIds.CM_CONFIG_ID_SDPV1_USER_STATE},
            {CMConfigurationSource.UserState,            CMConfigurationSourceIds.CM_CONFIG_ID_USER_STATE},
            {CMConfigurationSource.SDPV1SessionSecrets,  CMConfigurationSourceIds.CM_CONFIG_ID_SDPV1_SESSION_SECRETS},
            {CMConfigurationSource.SessionSecrets,       CMConfigurationSourceIds.CM_CONFIG_ID_SESSION_SECRETS},
            {CMConfigurationSource.SDPV1ChannelState,    CMConfigurationSourceIds.CM_CONFIG_ID_SDPV1_CHANNEL_STATE},
            {CMConfigurationSource.ChannelState,         CMConfigurationSourceIds.CM_CONFIG_ID_CHANNEL_STATE}
        };
    }
}
