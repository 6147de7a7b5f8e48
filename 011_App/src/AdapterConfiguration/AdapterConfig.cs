/*
 * Holds a single DNS name in a settings object that gets its kind in the constructor.
 */
namespace AdapterConfiguration
{
    public sealed class AdapterConfig : SettingsBase
    {
        private DnsName m_address;

        public AdapterConfig()
        {
            // The kind is fixed here, so every instance is tagged before any address is set.
            SetKind(SettingKind.AdapterConfig);
        }

        public DnsName GetAddress()
        {
            return m_address;
        }

        public void SetAddress(DnsName address)
        {
            m_address = address;
        }
    }
}
