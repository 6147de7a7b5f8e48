namespace DorlaTor.Core.Connectivity
{
    /// <summary>
    /// What a provider (sdp, trusted_networks, profile, prelogin, login) reports to the connection
    /// decision evaluator. The decision runs once every provider is Ready.
    /// </summary>
    public enum ProviderReadiness
    {
        Unknown,
        NotReady,
        Ready,

        // The providers report the same three states under their own names: a provider that is
        // still working is not ready, one that has settled is ready.
        Pending = NotReady,
        Updating = NotReady,
        Applying = NotReady,
        Computing = NotReady,
        Checking = NotReady,
        Indeterminate = NotReady,
        Available = Ready,
        KnownFalse = Ready,
        Incomplete = Ready,
    }
}
