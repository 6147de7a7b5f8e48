using System;

namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// The device posture (security check) state shown on the statistics screen.
/// </summary>
public class DpcStatusInfo
{
    public SecurityCheckStatus State { get; set; }

    public DateTime? LastCheckUtc { get; set; }

    /// <summary>Why the posture check failed, when it did.</summary>
    public string PostureFailureReason { get; set; }
}
