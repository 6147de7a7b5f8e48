namespace DorlaTor.Service.DPCService.consts
{
    /// <summary>
    /// Verdict of the device posture check (DPC): compliant, not compliant, still pending, or
    /// the check switched off for the tenant.
    /// </summary>
    public enum DPCComplianceStatus
    {
        Compliant,
        NonCompliant,
        Pending,
        Disabled,
    }
}
