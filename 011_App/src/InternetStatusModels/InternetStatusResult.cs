using DorlaTor.Core.EventReporters;

namespace InternetStatusModels;

/// <summary>
/// Result of internet availability check, containing status and optional error information.
/// </summary>
public class InternetStatusResult
{
    /// <summary>
    /// Gets a value indicating whether internet connection is available.
    /// </summary>
    public bool IsReachable { get; }

    /// <summary>
    /// Gets the specific error that occurred, or null if internet is available.
    /// </summary>
    public InternetStatusError? Error { get; }

    /// <summary>
    /// Gets the message describing the result.
    /// </summary>
    public string? Detail { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="InternetStatusResult"/> class.
    /// </summary>
    /// <param name="isReachable">Whether internet is available.</param>
    /// <param name="error">The specific error if internet is not available.</param>
    /// <param name="detail">The message describing the result.</param>
    private InternetStatusResult(bool isReachable, InternetStatusError? error, string? detail)
    {
        // The constructor is private, so Success and Failure are the only ways to build a result
        // and IsReachable always agrees with Error.
        IsReachable = isReachable;
        Error = error;
        Detail = detail;
    }

    /// <summary>
    /// Creates a successful result indicating internet is available.
    /// </summary>
    /// <param name="message">The success message.</param>
    /// <returns>A new instance of <see cref="InternetStatusResult"/> indicating success.</returns>
    public static InternetStatusResult Success(string message)
    {
        // A success never carries an error; Detail holds the message instead.
        return new InternetStatusResult(true, null, message);
    }

    /// <summary>
    /// Creates a failure result indicating internet is not available.
    /// </summary>
    /// <param name="error">The specific error that occurred.</param>
    /// <param name="errorMessage">The error message.</param>
    /// <returns>A new instance of <see cref="InternetStatusResult"/> indicating failure.</returns>
    public static InternetStatusResult Failure(InternetStatusError error, string errorMessage)
    {
        // A failure always carries the error value, and Detail holds its message.
        return new InternetStatusResult(false, error, errorMessage);
    }
}
