/*
 * Holds the outcome of an internet check: a success flag, an error that is null on success, and a
 * detail string holding the host or SDP address. It can only be built through its two factories.
 */
using DorlaTor.Core.EventReporters;

namespace InternetStatus;

public class InternetCheckResult
{
    public bool Succeeded { get; }
    public InternetStatusError? Error { get; }
    public string Detail { get; }

    private InternetCheckResult(
        bool isConnected,
        InternetStatusError? errorType,
        string host)
    {
        Succeeded = isConnected;
        Error = errorType;
        Detail = host;
    }

    public static InternetCheckResult CreateSuccess(string url) =>
        new(isConnected: true, errorType: default, host: url);

    public static InternetCheckResult CreateFailure(
        InternetStatusError errorType,
        string host) =>
        new(isConnected: false, errorType, host);
}
