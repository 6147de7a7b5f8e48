namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Result of IStatisticsSvc.GetLiveMeasurement.
/// </summary>
public class LiveMeasurementDto
{
    public LiveMeasurementStatus Status { get; set; }
}
