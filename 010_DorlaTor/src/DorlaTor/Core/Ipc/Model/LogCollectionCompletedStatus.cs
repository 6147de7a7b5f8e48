namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// How a log collection ended.
/// </summary>
public enum LogCollectionCompletedStatus
{
    Success,
    Failed,
    Canceled,

    // The same state under the other name the callers use.
    Cancel = Canceled,
}
