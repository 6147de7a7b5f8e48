using System;
using DorlaTor.Service.DPCService.consts;

namespace DpcResults
{
    /// <summary>
    /// Snapshot of the last received DPC result.
    /// </summary>
    public record DpcResultSnapshot(
        DPCComplianceStatus ComplianceStatus,
        DateTime? LastCheckUtc,
        string Message
    );
}
