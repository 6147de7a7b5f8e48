using System;

namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// Warns the client that the user session is about to expire.
/// </summary>
public class SessionExpiringNotification
{
    public SessionExpiryThreshold Threshold { get; set; }

    public DateTime SessionEndUtc { get; set; }
}
