namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// One support log collection the client asks for.
/// </summary>
public class CollectLogsRequest
{
    /// <summary>Names the collection run and its archive.</summary>
    public string RequestId { get; set; }
}
