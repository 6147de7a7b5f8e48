/*
 * Shapes one tenant's payload for the Firefly engine: the tenant id, the rules as a parsed JSON
 * object, and the engine's log and directory configuration under "ff_configuration".
 */
using Newtonsoft.Json;

namespace Requests
{
    public class TenantRequest
    {
        private string tenantId;

        private object rules;

        private LogConfiguration.LogConfig fireflyConfiguration;

        [JsonProperty("tenant id")]
        public string TenantId
        {
            get
            {
                return tenantId;
            }
            set
            {
                tenantId = value;
            }
        }

        /// <summary>
        /// Typed as object so that a parsed JSON tree serializes as nested JSON rather than as a
        /// quoted string.
        /// </summary>
        [JsonProperty("rules")]
        public object Rules
        {
            get
            {
                return rules;
            }
            set
            {
                rules = value;
            }
        }

        [JsonProperty("ff_configuration")]
        public LogConfiguration.LogConfig FireflyConfiguration
        {
            get
            {
                return fireflyConfiguration;
            }
            set
            {
                fireflyConfiguration = value;
            }
        }
    }
}
