using System;
using SessionCommands;

namespace SessionControl;

/// <summary>
/// Owns a session and its status and message events; disposing it ends the caller's use of the
/// session.
/// </summary>
public interface ISessionManager : IDisposable
{
    void AddStatusHandler(EventHandler handler);
    void RemoveStatusHandler(EventHandler handler);
    void AddMessageHandler(EventHandler<string> handler);
    void RemoveMessageHandler(EventHandler<string> handler);
    /// <summary>
    /// Returns the token of the current session.
    /// </summary>
    string SessionToken();
    void Start();
    /// <summary>
    /// Commands go over the session, so Start is expected to have run first.
    /// </summary>
    void SendCommand(SessionCommand command);
    void Close();
    void Stop();
}
