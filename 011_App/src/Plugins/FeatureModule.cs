/*
 * Declares a FeaturePlugin subclass that adds only an empty parameterless constructor.
 */
namespace Plugins
{
    public class FeatureModule : FeaturePlugin
    {
        public FeatureModule()
        {
        }
    }
}
