/*
 * Declares a concrete PluginBase subclass with no members of its own, so it behaves exactly as its
 * base class.
 */
using Plugins;

namespace Common
{
    public class DefaultModule : PluginBase
    {
    }
}
