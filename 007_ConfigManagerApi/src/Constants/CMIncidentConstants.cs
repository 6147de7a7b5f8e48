/*
 * Defines the incident kinds. Each member carries a DescriptionAttribute whose text comes from a
 * matching string constant, so a value's readable label can be read back through reflection.
 */
using System.ComponentModel;

namespace ConfigManagerApi.Constants
{
    /// <summary>
    /// Attribute arguments must be compile-time constants, so the label texts are kept here as
    /// const strings rather than written inline.
    /// </summary>
    public class CMIncidentConstants
    {
        public const string InvalidEvent = "Invalid Event";
        public const string MissingEventId = "Missing Event ID";
        public const string MissingEventData = "Missing Event Data";
        public const string UnhandledEvent = "Unhandled Event";
        public const string FallbackGlobalConfig = "Fallback Global Config";
        public const string FallbackSwgConfig = "Fallback Swg Config";
        public const string FallbackUserProfile = "Fallback User Profile";
        public const string FallbackDpcPolicy = "Fallback DPC Policy";
    }

    /// <summary>
    /// Values count up from InvalidEvent = 0, so the fallback members are 4 to 7, while
    /// CMIncidentTypes numbers them 1 to 4. Converting between the two needs an explicit mapping,
    /// not a cast.
    /// </summary>
    public enum CMIncident
    {
        [Description(CMIncidentConstants.InvalidEvent)]
        InvalidEvent = 0,
        [Description(CMIncidentConstants.MissingEventId)]
        MissingEventId,
        [Description(CMIncidentConstants.MissingEventData)]
        MissingEventData,
        [Description(CMIncidentConstants.UnhandledEvent)]
        UnhandledEvent,
        [Description(CMIncidentConstants.FallbackGlobalConfig)]
        FallbackGlobalConfig,
        [Description(CMIncidentConstants.FallbackSwgConfig)]
        FallbackSwgConfig,
        [Description(CMIncidentConstants.FallbackUserProfile)]
        FallbackUserProfile,
        [Description(CMIncidentConstants.FallbackDpcPolicy)]
        FallbackDpcPolicy
    }
}
