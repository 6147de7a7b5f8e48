namespace Zenrora.SelfProtection.RegistryProtection
{
    /// <summary>
    /// Inspection and best-effort enable of the agent's StartupApproved marker.
    /// </summary>
    public interface IStartupApprovalManager
    {
        /// <summary>
        /// True while the agent's startup entry is marked as turned off.
        /// </summary>
        bool IsAgentStartupTurnedOff();

        /// <summary>
        /// Ensures the agent's startup entry is marked as enabled.
        /// </summary>
        bool EnsureAgentStartupEnabled();
    }
}
