namespace VpnFramework
{
    /// <summary>
    /// The security engine as SwgManager drives it: VpnFramework.SwgEngineBase&lt;T&gt; holds the logic,
    /// FireflyIntegration.FireflyService is the Firefly engine.
    /// </summary>
    internal interface EngineHostBase
    {
        string GetEngineName();
        bool InitializeEngine();
        bool FinalizeEngine();
        bool start(string userId, string tenantId, string policy);
        bool stop();
        bool Refresh(string userId, string tenantId, string policy);
        bool IsConfigurationValid(string config);
    }
}
