namespace Netfilter.Firewall;

public static partial class NetfilterRuleManager
{
    /// <summary>
    /// Releases what Initialize started: the WFP module and the driver, each only if it started.
    /// </summary>
    public static void Shutdown()
    {
        if (_wfpInitialized)
        {
            WfpApi.UnInitialize();
        }

        if (_netfilterInitialized)
        {
            nfapinet.NFAPI.nfsdk_free();
        }
    }
}
