namespace SwgConfiguration
{
    /// <summary>
    /// Base of SwgConfiguration; nothing built reads a setting of it.
    /// </summary>
    public class SwgConfigurationBase
    {
    }
}
