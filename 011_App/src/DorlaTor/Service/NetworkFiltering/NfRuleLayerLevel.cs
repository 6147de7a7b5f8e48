namespace DorlaTor.Service.NetworkFiltering
{
    /// <summary>
    /// The filtering layer a rule is enforced at: Application (per-connection, the default) or Ip
    /// (per-packet).
    /// </summary>
    public enum NfRuleLayerLevel
    {
        Application = 0,
        Ip = 1,
    }
}
