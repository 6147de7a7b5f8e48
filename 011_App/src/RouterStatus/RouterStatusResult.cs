/*
 * Holds the outcome of a router probe. It can only be built through two factories: a success with
 * a null Error, or a failure with a specific RouterStatusError. Both carry the adapter type label.
 */
using DorlaTor.Core.EventReporters;

namespace RouterStatus;

public class RouterStatusResult
{
    public bool Succeeded { get; }
    public RouterStatusError? Error { get; }
    public string AdapterType { get; }

    private RouterStatusResult(
        bool                              isConnected,
        RouterStatusError?                errorType,
        string                            adapterType)
    {
        Succeeded = isConnected;
        Error = errorType;
        AdapterType = adapterType;
    }

    /// <summary>
    /// Passing default to the nullable error type leaves Error null on success.
    /// </summary>
    public static RouterStatusResult CreateSuccess(string adapterType) =>
        new(isConnected: true, errorType: default, adapterType);

    public static RouterStatusResult CreateFailure(
        RouterStatusError errorType, string adapterType) =>
        new(isConnected: false, errorType, adapterType);
}
