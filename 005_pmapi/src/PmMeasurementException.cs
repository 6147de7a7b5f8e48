using System;
using pm.api.constants;

namespace pm.api;

/// <summary>
/// Thrown when an on-demand measurement fails
/// (not active, cancelled by the library, invalid parameter, or native failure).
/// </summary>
public sealed class PmMeasurementException : Exception
{
    /// <summary>Classification of the failure.</summary>
    public PmMeasurementError Code { get; }

    public PmMeasurementException(int hresult)
        : base($"On-demand measurement failed. HRESULT: 0x{hresult:X8}")
    {
        HResult = hresult;
        // HResult keeps the raw code, and Code maps only three known failures, sending everything
        // else to Failed.
        Code = Classify(hresult);
    }

    private static PmMeasurementError Classify(int hresult)
    {
        if (hresult == HRESULT.PM_E_NOT_ACTIVE)
        {
            return PmMeasurementError.NotActive;
        }
        if (hresult == HRESULT.PM_E_CANCELLED)
        {
            return PmMeasurementError.Cancelled;
        }
        if (hresult == HRESULT.PM_E_INVALID_PARAM)
        {
            return PmMeasurementError.InvalidParam;
        }
        return PmMeasurementError.Failed;
    }
}
