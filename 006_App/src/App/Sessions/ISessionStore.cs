/*
 * Contract for checking a session against a user and token, and for removing sessions by id.
 */
namespace App.Sessions;

public interface ISessionStore
{
    bool IsSessionValid(string sessionId, string userId, string token);

    void Remove(string sessionId);
}
