namespace DpcResultModels;

/// <summary>
/// Snapshot of latest DPC evaluation result used to decide connect/reconnect actions.
/// </summary>
/// <param name="ComplianceStatus">DPC compliance decision from Event Viewer.</param>
/// <param name="LastCheckUtc">UTC timestamp indicating when the snapshot was captured.</param>
/// <param name="Message">Raw message associated with the DPC event, useful for diagnostics.</param>
public record DpcResultSnapshot(DorlaTor.Service.DPCService.consts.DPCComplianceStatus ComplianceStatus, DateTime? LastCheckUtc, string Message);
