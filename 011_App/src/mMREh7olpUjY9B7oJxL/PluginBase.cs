namespace mMREh7olpUjY9B7oJxL
{
    /// <summary>
    /// Base of the plugin types (DefaultModule); it holds nothing of its own.
    /// </summary>
    public class PluginBase
    {
    }
}
