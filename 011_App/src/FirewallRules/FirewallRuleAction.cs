namespace FirewallRules
{
    /// <summary>
    /// What a host firewall rule does with matching traffic ("allow" or "drop" in the policy).
    /// </summary>
    public enum FirewallRuleAction
    {
        Allow,
        Drop,
    }
}
