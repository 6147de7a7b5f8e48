/*
 * Switches a single feature on or off through one setter.
 */
namespace FeatureToggles
{
    public interface IFeatureToggle
    {
        void SetEnabled(bool enabled);
    }
}
