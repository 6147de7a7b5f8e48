namespace DorlaTor.Service.NetworkFiltering
{
    /// <summary>
    /// The traffic direction a filter rule applies to, with the driver's NF_DIRECTION values.
    /// </summary>
    public enum NfRuleDirection
    {
        Outbound = 2,
        Both = 3,
    }
}
