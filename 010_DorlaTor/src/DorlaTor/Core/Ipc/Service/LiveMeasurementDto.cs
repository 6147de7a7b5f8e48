using System;

namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Result of IStatisticsSvc.GetLiveMeasurement.
/// </summary>
public class LiveMeasurementDto
{
    public LiveMeasurementStatus Status { get; set; }

    /// <summary>Average latency outside the tunnel, in milliseconds.</summary>
    public double? BaseAvgMs { get; set; }

    public DateTime? BaseSampledAtUtc { get; set; }

    /// <summary>Average latency through the tunnel, in milliseconds.</summary>
    public double? TunnelAvgMs { get; set; }

    public DateTime? TunnelSampledAtUtc { get; set; }

    public long? SaseSentPacketsSinceBoot { get; set; }

    public long? SaseReceivedPacketsSinceBoot { get; set; }

    /// <summary>CPU use of the product's processes, in percent.</summary>
    public double? AppCpuPercent { get; set; }

    /// <summary>Memory of the product's processes, in bytes.</summary>
    public long? AppMemoryBytes { get; set; }
}
