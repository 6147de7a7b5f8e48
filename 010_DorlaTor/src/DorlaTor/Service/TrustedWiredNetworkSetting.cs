namespace DorlaTor.Service
{
    /// <summary>
    /// A trusted wired network from the service settings, known by its router's MAC address.
    /// </summary>
    public class TrustedWiredNetworkSetting
    {
        public string Name { get; set; }

        public string MacAddress { get; set; }

        public bool Enabled { get; set; }

        public bool SwgEnabled { get; set; }
    }
}
