namespace ConfigAccess
{
    /// <summary>
    /// Gives the VPN configuration a connection currently runs with.
    /// </summary>
    public interface IVpnConfigProvider
    {
        DorlaTor.Core.Vpn.VPNConfigBase GetVpnConfig();
    }
}
