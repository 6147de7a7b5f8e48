namespace DorlaTor.Core.Configuration
{
    /// <summary>
    /// A configuration that a <see cref="ConfigManagerBase"/> keeps per Windows user.
    /// </summary>
    public abstract class ConfigBase
    {
    }
}
