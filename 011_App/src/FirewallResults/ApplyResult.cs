namespace FirewallResults
{
    /// <summary>
    /// Outcome of applying a group of allow rules to the netfilter rule set
    /// (NetfilterRuleManager.ApplyAllowRules through IFirewallRuleManager.BuildRuleset) and of
    /// opening the China probe firewall scope on top of it. The rule manager names its outcomes
    /// Success, NoBlockingRulesArePresent and RuleRollbackFailed; the probe scope reads the same
    /// values as Applied, Unchanged and ReleaseFailed.
    /// </summary>
    public enum ApplyResult
    {
        /// <summary>Nothing was attempted (no rules, or the scope is already held).</summary>
        None,

        /// <summary>The rules were written and are resident.</summary>
        Applied,
        Success = Applied,

        /// <summary>No blocking rule stands in the way, so nothing had to be written.</summary>
        Unchanged,
        NoBlockingRulesArePresent = Unchanged,

        PartiallyApplied,

        /// <summary>A partial apply could not be undone; the rules may still be enforced.</summary>
        ReleaseFailed,
        RuleRollbackFailed = ReleaseFailed,

        /// <summary>The apply failed and left nothing of the group behind.</summary>
        GeneralError,
    }
}
