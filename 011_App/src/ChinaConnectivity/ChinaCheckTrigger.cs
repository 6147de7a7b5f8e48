namespace ChinaConnectivity
{
    /// <summary>
    /// What started a China connectivity check; reported with the detection event.
    /// </summary>
    public enum ChinaCheckTrigger
    {
        NetworkChange,
        VpnStateChange,
        FreshInstall,
        Manual,
        Initial,
        Timer,
    }
}
