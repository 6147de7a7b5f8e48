namespace Plugins
{
    /// <summary>
    /// Base of FeatureModule; it holds nothing of its own.
    /// </summary>
    public class FeaturePlugin
    {
    }
}
