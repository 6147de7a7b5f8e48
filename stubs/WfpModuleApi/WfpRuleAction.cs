// Stand-in (stubs/): the rule action of the native WFP filtering module's interface.
namespace DorlaTor.Core.WfpModuleApi
{
    /// <summary>
    /// What a rule given to the WFP module does with matching traffic.
    /// </summary>
    public enum WfpRuleAction
    {
        Allow,
        Block,
    }
}
