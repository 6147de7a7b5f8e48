namespace ProfileSource
{
    /// <summary>
    /// The local link check (adapter, gateway, gateway ping) the connectivity health monitor runs.
    /// RouterProbe implements it.
    /// </summary>
    public interface IProfileSource
    {
        RouterStatus.RouterStatusResult GetProfile();
    }
}
