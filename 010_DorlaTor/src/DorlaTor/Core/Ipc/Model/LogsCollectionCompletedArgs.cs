namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// Sent when a log collection ends.
/// </summary>
public class LogsCollectionCompletedArgs
{

}
