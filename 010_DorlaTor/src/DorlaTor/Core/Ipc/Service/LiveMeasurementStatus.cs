namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Outcome of a live measurement.
/// </summary>
public enum LiveMeasurementStatus
{
    Ok = 0,
    NotRunning,
    NotAvailable,
    Unsupported,
    InvalidRequest,
    TimedOut,
    Failed
}
