using System;

namespace NetworkListComInterop
{
    /// <summary>
    /// The Network List Manager enumerations (netlistmgr.h) that the COM interfaces above take and
    /// return, with the members the agent reads.
    /// </summary>
    public partial class NetworkListInterfaces
    {
        /// <summary>NLM_NETWORK_CATEGORY.</summary>
        public enum NetworkCategory
        {
            Private = 1,
            NLM_NETWORK_CATEGORY_DOMAIN_AUTHENTICATED = 2,
        }

        /// <summary>NLM_CONNECTIVITY (flags).</summary>
        [Flags]
        public enum NetworkConnectivity
        {
            NLM_CONNECTIVITY_IPV4_LOCALNETWORK = 0x20,
            NLM_CONNECTIVITY_IPV6_LOCALNETWORK = 0x200,
        }

        /// <summary>NLM_CONNECTION_PROPERTY_CHANGE.</summary>
        public enum NetworkConnectionProperty
        {
        }

        /// <summary>NLM_ENUM_NETWORK.</summary>
        public enum NetworkEnumFlags
        {
        }

        /// <summary>NLM_DOMAIN_TYPE.</summary>
        public enum NetworkDomainType
        {
        }
    }
}
