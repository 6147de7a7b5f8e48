namespace DorlaTor.Service.NetworkFiltering
{
    /// <summary>
    /// Traffic direction a filter rule applies to, numbered as the driver's NF_DIRECTION.
    /// </summary>
    public enum NfRuleDirection
    {
        Outbound = 2,
        Both = 3,
    }
}
