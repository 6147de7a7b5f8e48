namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// How long before the session ends the client is warned.
/// </summary>
public enum SessionExpiryThreshold
{
    Before24Hours,
    Before2Hours,
    Before30Minutes,
}
