using System;
using DorlaTor.Core.Ipc.Model;

namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Details of the current connection shown on the statistics screen. Each value the service could
/// not read stays null.
/// </summary>
public class ConnectionDetails
{
    public DateTime? SessionExpiryUtc { get; set; }

    /// <summary>When the running agent version was installed.</summary>
    public DateTime? VersionInstalledAt { get; set; }

    public string TrustedNetworkName { get; set; }

    public string ConnectedSsid { get; set; }

    /// <summary>The protocol of the tunnel whose adapter is up.</summary>
    public ProtocolType? ActiveProtocol { get; set; }

    public int? TunnelMtu { get; set; }

    /// <summary>The device posture (DPC) check results.</summary>
    public DpcStatusInfo Posture { get; set; }

    public SwgCertificateStatus? SwgCertificateStatus { get; set; }

    public InternetAccessInfo InternetAccess { get; set; }
}
