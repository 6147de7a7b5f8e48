namespace LanIsolation
{
    /// <summary>
    /// The two LAN blocker rule groups; the blocker switches between them so the new rules are in
    /// place before the old ones go. The value is the group's index in RuleGroups.
    /// </summary>
    public enum RuleGroupNumber
    {
        LanBlocker_1 = 0,
        LanBlocker_2 = 1,

        // The same groups under the names the older blocker uses.
        Group1 = LanBlocker_1,
        Group2 = LanBlocker_2,
    }
}
