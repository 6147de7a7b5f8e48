using System;

namespace ServiceHost;

/// <summary>
/// Runs the background service; stopped handlers are raised when it stops.
/// </summary>
public interface IServiceRunner : IDisposable
{
    void AddStoppedHandler(EventHandler handler);

    void RemoveStoppedHandler(EventHandler handler);

    void Start(bool bypassSignInValidation);

    /// <summary>
    /// By default a failed stop goes on to try signing in; pass false to skip that.
    /// </summary>
    void StopService(bool trySignInIfFailed = true);

    bool IsRunning();

    bool IsPaused();

    string ServiceName();

    void SetServiceName(string value);
}
