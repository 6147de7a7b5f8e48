/*
 * Bridges one native on-demand request to a task. Each call makes a fresh callback object, submits
 * it through measure, and turns COM errors or a rejected status into PmMeasurementException. It
 * then waits for the callback's Completion, while a cancellation registration cancels that task
 * and asks the library to abandon the request.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using pm.api.constants;
using pm.api.impl;
using pm.api.interfaces;

namespace pm.api;

/// <summary>
/// On-demand latency measurement client bound to an initialized instance.
/// Bridges the native result callback via TaskCompletionSource.
/// </summary>
internal sealed class PmOnDemandMeasurer
{
    private readonly IPmOnDemand _onDemand;
    private readonly ILogger? _logger;

    public PmOnDemandMeasurer(IPmOnDemand onDemand, ILogger? logger = null)
    {
        _onDemand = onDemand ?? throw new ArgumentNullException(nameof(onDemand));
        _logger = logger;
    }

    /// <summary>
    /// Submits a measurement request and awaits its result.
    /// Cancellation abandons the native payload and cancels the task.
    /// </summary>
    public async Task<string> MeasureAsync(PmData data, CancellationToken cancellationToken = default)
    {
        // Checked before submitting, so an already cancelled token never reaches the native side.
        cancellationToken.ThrowIfCancellationRequested();

        // The same object identifies the request later in abandon.
        var callback = new PmMeasurementCallbackImpl();

        int status;
        try
        {
            status = _onDemand.measure(data, callback);
        }
        catch (InvalidComObjectException ex)
        {
            _logger?.Error(ex, "Measure: library instance was released concurrently");
            throw new PmMeasurementException(HRESULT.PM_E_NOT_ACTIVE);
        }
        catch (COMException ex)
        {
            _logger?.Error(ex, $"Measure: native call failed. Status: 0x{ex.HResult:X8}");
            throw new PmMeasurementException(ex.HResult);
        }

        // Only PM_S_OK (0) passes here, so S_FALSE (1) is also treated as a rejection.
        if (status != HRESULT.PM_S_OK)
        {
            _logger?.Error($"Measure: request rejected. Status: 0x{status:X8}");
            throw new PmMeasurementException(status);
        }

        // Registered only after a successful submit; if the token is already cancelled, the
        // handler runs at once. Disposing after the await stops later cancels from abandoning a
        // finished request.
        await using var registration = cancellationToken.Register(() =>
        {
            // Cancels the task before abandoning, so a result that arrives later cannot overwrite
            // the cancellation.
            callback.TrySetCanceled(cancellationToken);
            Abandon(callback);
        });

        return await callback.Completion.ConfigureAwait(false);
    }

    private void Abandon(PmMeasurementCallbackImpl callback)
    {
        try
        {
            int status = _onDemand.abandon(callback);
            if (HRESULT.PM_HR_FAILURE(status))
            {
                _logger?.Warn($"Measure: abandon rejected. Status: 0x{status:X8}");
            }
            else if (status == HRESULT.S_FALSE)
            {
                _logger?.Debug("Measure: already dispatched, result will be dropped");
            }
            else
            {
                _logger?.Debug("Measure: request removed before dispatch");
            }
        }
        catch (Exception ex)
        {
            _logger?.Warn(ex, "Measure: abandon failed");
        }
    }
}
