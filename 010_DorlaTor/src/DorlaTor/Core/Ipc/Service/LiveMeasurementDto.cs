using System;

namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Result of IStatisticsSvc.GetLiveMeasurement. Values of a section that was not measured stay
/// null.
/// </summary>
public class LiveMeasurementDto
{
    public LiveMeasurementStatus Status { get; set; }

    /// <summary>Average latency outside the tunnel.</summary>
    public double? BaseAvgMs { get; set; }

    public DateTime? BaseSampledAtUtc { get; set; }

    /// <summary>Average latency through the tunnel.</summary>
    public double? TunnelAvgMs { get; set; }

    public DateTime? TunnelSampledAtUtc { get; set; }

    public double? AppCpuPercent { get; set; }

    public long? AppMemoryBytes { get; set; }

    public long? SaseSentPacketsSinceBoot { get; set; }

    public long? SaseReceivedPacketsSinceBoot { get; set; }
}
