/*
 * Timeout in seconds as a nullable int, so callers must handle null.
 */
namespace Timeouts.Provider;

public interface ITimeoutProvider
{
    int? GetTimeoutSeconds();
}
