using System;

namespace DorlaTor.Core
{
    /// <summary>
    /// Raises an event that may have no subscribers.
    /// </summary>
    public static class Event
    {
        public static void RaiseEvent(object sender, EventHandler handler, EventArgs args)
        {
            handler?.Invoke(sender, args ?? EventArgs.Empty);
        }

        public static void RaiseEvent<T>(object sender, EventHandler<T> handler, T args)
        {
            handler?.Invoke(sender, args);
        }
    }
}
