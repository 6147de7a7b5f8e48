namespace Netfilter.Firewall;

public static partial class NetfilterRuleManager
{
    /// <summary>
    /// Tears down what Initialize started, each part only when it did start: the WFP module,
    /// then the netfilter driver binding.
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
