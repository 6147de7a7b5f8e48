/*
 * Client IPC session. Start takes an endpoint and a session ID, connect and disconnect handlers
 * are added and removed in pairs, and the session token and user profile are read back.
 */
using System;
using DorlaTor.Core.Ipc.Model;

namespace Ipc.ClientSession;

public interface IClientSession
{
    void Start(string endpoint, string sessionId);

    void AddConnectedHandler(EventHandler handler);

    void RemoveConnectedHandler(EventHandler handler);

    void AddDisconnectedHandler(EventHandler handler);

    void RemoveDisconnectedHandler(EventHandler handler);

    string GetSessionToken();

    UserProfile GetUserProfile();
}
