/*
 * On/off switch where Enable and Disable sit alongside SetIsEnabled and GetIsEnabled.
 */
namespace Feature.Toggles;

public interface IFeatureToggle
{
    bool GetIsEnabled();

    void SetIsEnabled(bool value);

    void Enable();

    void Disable();
}
