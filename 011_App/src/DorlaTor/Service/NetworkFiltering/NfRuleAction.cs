namespace DorlaTor.Service.NetworkFiltering
{
    /// <summary>
    /// What a filter rule does with matching traffic, numbered as the driver's NF_ALLOW and
    /// NF_BLOCK.
    /// </summary>
    public enum NfRuleAction
    {
        Allow = 0,
        Block = 1,
    }
}
