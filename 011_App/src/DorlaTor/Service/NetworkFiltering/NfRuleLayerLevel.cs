namespace DorlaTor.Service.NetworkFiltering
{
    /// <summary>
    /// Filtering layer a rule is placed at: per connection of an application, or per IP packet.
    /// </summary>
    public enum NfRuleLayerLevel
    {
        Application,
        Ip,
    }
}
