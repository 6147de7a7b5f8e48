using System;

namespace Zenrora.CrossSolution.Logging;

/// <summary>
/// Abstraction for reading and writing the persisted log severity level.
/// Implementations may target the registry (Windows), platform preferences,
/// a file, or any other backing store.
/// </summary>
public interface ILogLevelStore
{
    /// <summary>
    /// Returns the stored log severity level string (e.g. "Info", "Debug"),
    /// or <c>null</c> when no value is found.
    /// </summary>
    string? Read();

    /// <summary>
    /// Persists the supplied log severity level string.
    /// </summary>
    /// <param name="severity">Severity name, e.g. "Info", "Debug".</param>
    void Write(string severity);

    /// <summary>
    /// Returns the stored UTC expiry for the timed extensive-trace override,
    /// or <c>null</c> if no override is set.
    /// </summary>
    DateTime? ReadExtensiveTraceUntilUtc();

    /// <summary>
    /// Stores a UTC expiry for the timed extensive-trace override.
    /// </summary>
    void WriteExtensiveTraceUntilUtc(DateTime untilUtc);

    /// <summary>
    /// Clears the stored timed extensive-trace override.
    /// </summary>
    void ClearExtensiveTraceUntilUtc();
}
