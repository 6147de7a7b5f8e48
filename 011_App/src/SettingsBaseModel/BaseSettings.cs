namespace SettingsBaseModel
{
    /// <summary>
    /// Base of the settings models (FireflyBaseSettings); it holds no setting of its own.
    /// </summary>
    public class BaseSettings
    {
    }
}
