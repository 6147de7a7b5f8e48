/*
 * Adds nothing to BaseSettings; it only gives that type a Firefly-specific name.
 */
using SettingsBaseModel;

namespace FireflyBaseSettingsModel
{
    public class FireflyBaseSettings : BaseSettings
    {
    }
}
