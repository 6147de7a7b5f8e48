namespace PolicyChecks;

/// <summary>
/// Answers whether a value is permitted for the given policy key.
/// </summary>
public interface IPolicyChecker
{
    bool IsAllowed(string key, int value);
}
