namespace DorlaTor.Core.WebApiInterface.Tunnels
{
    // Not in the global usings: Zenrora.WireGuard.API.WireGuardConfig (the tunnel engine's) bears the same name.

    /// <summary>
    /// A location's WireGuard tunnel configuration.
    /// </summary>
    public class WireGuardConfig : VPNConfigBase
    {
    }
}
