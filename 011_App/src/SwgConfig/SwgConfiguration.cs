namespace SwgConfiguration
{
    /// <summary>
    /// Adds nothing. All settings come from the base type.
    /// </summary>
    public class SwgConfiguration : PFo4uQ3HnNuSWtAysYym.SwgConfigurationBase
    {
        public SwgConfiguration() { }
    }
}
