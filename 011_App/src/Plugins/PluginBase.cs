namespace Plugins
{
    /// <summary>
    /// Base of the plugin types (DefaultModule); it holds nothing of its own.
    /// </summary>
    public class PluginBase
    {
    }
}
