using Newtonsoft.Json;
// A feature's attributes object, as FeatureSettingsModel.FeatureSettings reads it.
using FeatureAttributes = global::Agent.EndpointPolicy.EndpointPolicy2;

// ReSharper disable InconsistentNaming
// ReSharper disable ArrangeStaticMemberQualifier
namespace App.Config.Features
{
    /// <summary>
    /// Model class for an optional feature configuration.
    /// </summary>
    public class FeatureToggle
    {
        /// <summary>
        /// Enabled flag of the feature.
        /// </summary>
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        /// <summary>
        /// Specific attributes for the feature.
        /// </summary>
        [JsonProperty("attributes")]
        public FeatureAttributes Attributes { get; set; }
    }
};
