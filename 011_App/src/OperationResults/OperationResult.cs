/*
 * Enumerates operation outcomes: success, timeout or error.
 */
namespace OperationResults
{
    public enum OperationResult
    {
        Success = 0,
        Timeout = 1,
        Error = 2,
    }
}
