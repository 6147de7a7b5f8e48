/*
 * Session handlers receive a string, and the timeout is nullable, so null is an accepted setting.
 */
using System;

namespace Sessions.Notifications;

public interface ISessionNotifier
{
    void AddSessionHandler(EventHandler<string> handler);

    void RemoveSessionHandler(EventHandler<string> handler);

    void SetSessionTimeout(int? timeout);
}
