using System;

namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// The secure internet access (SWG) as the statistics screen shows it.
/// </summary>
public class InternetAccessInfo
{
    public bool Enabled { get; set; }

    public bool IsError { get; set; }

    /// <summary>When the SWG policy last arrived.</summary>
    public DateTime? PolicyReceivedAtUtc { get; set; }
}
