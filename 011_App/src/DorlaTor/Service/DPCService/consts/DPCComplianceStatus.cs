namespace DorlaTor.Service.DPCService.consts
{
    /// <summary>
    /// The device posture (DPC) verdict the service holds and publishes.
    /// </summary>
    public enum DPCComplianceStatus
    {
        Pending,
        Compliant,
        NonCompliant,
        Disabled,
    }
}
