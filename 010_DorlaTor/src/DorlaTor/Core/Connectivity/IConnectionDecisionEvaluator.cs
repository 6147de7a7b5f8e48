namespace DorlaTor.Core.Connectivity
{
    /// <summary>
    /// Collects the readiness of the providers that decide whether the agent may connect.
    /// </summary>
    public interface IConnectionDecisionEvaluator
    {
        void UpdateProviderState(string providerName, ProviderReadiness state);
    }
}
