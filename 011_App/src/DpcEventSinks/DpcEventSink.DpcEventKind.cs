namespace DpcEventSinks;

public partial class DpcEventSink
{
    /// <summary>
    /// The kind a DPC library event arrives as: the log levels ReceiveEvent tells apart by event id,
    /// and the event types DpcEventRouter hands to their handlers.
    /// </summary>
    public enum DpcEventKind
    {
        Error,
        Warning,
        Debug,
        DPC_STATE_CHANGED,
        DPC_RESULT,
        DPC_ANALYTICS,
    }
}
