/*
 * Pairs an on/off flag with feature attributes for JSON binding. The attributes type is the alias
 * declared below, which names Agent.EndpointPolicy.EndpointPolicy2.
 */
using FeatureAttributesModel;
using FeatureAttributes = global::Agent.EndpointPolicy.EndpointPolicy2;
namespace FeatureSettingsModel
{
    public class FeatureSettings
    {
        private bool enabled;
        [Newtonsoft.Json.JsonProperty("enabled")]
        public bool Enabled
        {
            get => enabled;
            set => enabled = value;
        }
        private FeatureAttributes attributes;
        [Newtonsoft.Json.JsonProperty("attributes")]
        public FeatureAttributes Attributes
        {
            get => attributes;
            set => attributes = value;
        }
    }
}
