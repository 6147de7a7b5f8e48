namespace LanIsolation
{
    public partial class LanBlockerController
    {
        /// <summary>
        /// The index of a LAN blocker rule group in RuleGroups; the blocker swaps between the two.
        /// </summary>
        public enum RuleGroupNumber
        {
            LanBlocker_1 = 0,
            LanBlocker_2 = 1,
        }

        /// <summary>
        /// Why LAN blocking is applied: Auto checks first whether it is wanted.
        /// </summary>
        public enum ApplyReason
        {
            Auto,
            Blocking,
        }

        /// <summary>
        /// Why LAN blocking is reverted.
        /// </summary>
        public enum RevertReason
        {
            Auto,
            CloseProcess,
        }
    }
}
