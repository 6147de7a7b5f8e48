namespace DorlaTor.Core.WebApiInterface.Tunnels
{
    // Not in the global usings: Zenrora.WireGuard.API.WireGuardConfig (the tunnel engine's) bears the same name.

    /// <summary>
    /// A location's WireGuard tunnel configuration.
    /// </summary>
    public class WireGuardConfig : VPNConfigBase
    {
        public override DorlaTor.Core.Ipc.Model.ProtocolType Protocol => DorlaTor.Core.Ipc.Model.ProtocolType.WireGuard;
    }
}
