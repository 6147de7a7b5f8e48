namespace Configuration
{
    /// <summary>
    /// Base of the JSON configurations (ExtendedConfig); it holds no setting of its own.
    /// </summary>
    public class BaseConfig
    {
    }
}
