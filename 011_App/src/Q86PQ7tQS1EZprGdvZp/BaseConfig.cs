namespace Q86PQ7tQS1EZprGdvZp
{
    /// <summary>
    /// Base of the JSON configurations (ExtendedConfig); it holds no setting of its own.
    /// </summary>
    public class BaseConfig
    {
    }
}
