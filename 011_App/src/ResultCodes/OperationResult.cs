/*
 * Three operation outcomes; Success is zero, so default values read as Success.
 */
namespace ResultCodes;

public enum OperationResult
{
    Success,
    Timeout,
    Error,
}
