namespace Zenrora.SelfProtection.Events.Filtering
{
    /// <summary>
    /// Each member names why a candidate event is dropped instead of being reported.
    /// </summary>
    public enum ProtectionEventDropReason
    {
        /// <summary>
        /// No deny-relevant bit present in a process candidate's access mask.
        /// </summary>
        NonTamperingAccess,

        /// <summary>
        /// Known legitimate access pattern.
        /// </summary>
        BenignAccessCombination,

        /// <summary>
        /// Known benign calling process.
        /// </summary>
        BenignCallingProcess,
    }
}
