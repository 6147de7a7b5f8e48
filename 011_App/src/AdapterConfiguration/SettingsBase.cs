namespace AdapterConfiguration
{
    /// <summary>
    /// Base of the settings entries (AdapterConfig, TrafficCounters), each marked with its kind.
    /// </summary>
    public abstract class SettingsBase
    {
        public SettingKind Kind { get; private set; }

        protected void SetKind(SettingKind kind)
        {
            Kind = kind;
        }
    }

    /// <summary>
    /// The kinds of settings entries.
    /// </summary>
    public enum SettingKind
    {
        AdapterConfig,
        TrafficCounters
    }
}
