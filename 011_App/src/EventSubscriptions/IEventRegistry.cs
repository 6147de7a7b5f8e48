/*
 * Declares add and remove pairs for status and system handlers, plus enabled and connected checks.
 */
using System;

namespace EventSubscriptions
{
    public interface IEventRegistry
    {
        void AddStatusListener(EventHandler handler);
        void RemoveStatusListener(EventHandler handler);
        void AddSystemListener(EventHandler handler);
        void RemoveSystemListener(EventHandler handler);
        bool IsEnabled();
        bool IsConnected();
    }
}
