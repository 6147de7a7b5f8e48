namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// How a log collection ended.
/// </summary>
public enum LogCollectionCompletedStatus
{
    Success,
    Failed,
    Canceled,

    // The same outcomes under the other names the callers use.
    Completed = Success,
    Cancel = Canceled,
    Cancelled = Canceled,
}
