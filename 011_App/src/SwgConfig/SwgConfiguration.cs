/*
 * Provides a concrete SwgConfiguration that adds nothing to SwgConfigurationBase.
 */
namespace SwgConfiguration
{
    public class SwgConfiguration : SwgConfigurationBase
    {
        public SwgConfiguration() { }
    }
}
