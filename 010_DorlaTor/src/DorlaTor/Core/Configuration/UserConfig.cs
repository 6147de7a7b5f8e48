namespace DorlaTor.Core.Configuration
{
    /// <summary>
    /// What the agent keeps for a signed-in user: the tenant, user and device ids, the user's
    /// Wi-Fi security choice and language.
    /// </summary>
    public class UserConfig : ConfigBase
    {
        public string TenantId { get; set; }

        public string UserId { get; set; }

        public string DeviceId { get; set; }

        public bool IsWifiSecurityEnabled { get; set; }

        public string SelectedLanguage { get; set; }
    }
}
