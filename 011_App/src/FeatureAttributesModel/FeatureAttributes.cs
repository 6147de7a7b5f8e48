namespace FeatureAttributesModel
{
    /// <summary>
    /// The "attributes" object of a feature's settings (FeatureSettings, FeatureToggle). The agent
    /// reads none of its values.
    /// </summary>
    public class FeatureAttributes
    {
    }
}
