namespace DorlaTor.Service.NetworkFiltering
{
    /// <summary>
    /// What a matching filter rule does, with the driver's NF_FILTERING_FLAG values.
    /// </summary>
    public enum NfRuleAction
    {
        Allow = 0,
        Block = 1,
    }
}
