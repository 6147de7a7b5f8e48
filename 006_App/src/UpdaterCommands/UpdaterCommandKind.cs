namespace UpdaterCommands
{
    /// <summary>
    /// What an updater invocation hands over to another updater (UpdaterCommands/UpdaterCommand.cs).
    /// </summary>
    public enum UpdaterCommandKind
    {
        /// <summary>No handover: the default of a noop or failed command.</summary>
        None = 0,
        /// <summary>Run the legacy-named updater (beside the legacy service binary).</summary>
        LaunchLegacy,
        /// <summary>Run the rebranded updater beside the registered rebranded service binary.</summary>
        LaunchTarget,

        /// <summary>
        /// The name Updater/Program.cs gives the legacy-named (canonical) updater's launch: it seeds
        /// a missing target from its own image before running it.
        /// </summary>
        BootstrapCanonical = LaunchLegacy
    }
}
