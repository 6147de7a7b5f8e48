using System;

namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// The secure internet access (SWG) state in the connection details.
/// </summary>
public class InternetAccessInfo
{
    public bool Enabled { get; set; }

    public bool IsError { get; set; }

    /// <summary>When the access policy last arrived.</summary>
    public DateTime? PolicyReceivedAtUtc { get; set; }
}
