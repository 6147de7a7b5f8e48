using System.Collections.Immutable;
using System.Linq;
using DorlaTor.Core.Sdp.Models;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiForSmb;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Core.WebApiInterface.Tunnels;

namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// The networks the user may connect to.
/// </summary>
public class VpnNetworks : IVpnNetworks
{
    public VpnNetworks()
    {
    }

    /// <summary>
    /// The networks the SDP offers the user, each with its OpenVPN and WireGuard configuration:
    /// the session secret's credentials and the network's split tunnel.
    /// </summary>
    public VpnNetworks(SmbVpnConfigs configs, SessionSecretPair sessionSecret, string userId)
    {
        UserId = userId;
        Networks = configs.AllConfigs().Select(config => new Location
        {
            Id = config.Id,
            Name = config.Name,
            IsPrivate = !config.IsPublic,
            SplitTunnelingEnabled = config.Attributes?.SplitTunnel?.Enabled ?? false,
            PrivateDNSEnabled = config.CustomDnsEnabled,
            OpenVPNConfig = Fill(new OpenVPNConfig { OpenVpnConfigFileContent = config.OpenVpnConfig }, config, sessionSecret),
            WireGuardConfig = Fill(new WireGuardConfig(), config, sessionSecret),
        }).ToImmutableArray();
    }

    public ImmutableArray<Location> Networks { get; set; }

    public string AutomaticPublicNetworkId { get; set; }

    /// <summary>
    /// The SDP user the networks were offered to.
    /// </summary>
    public string UserId { get; set; }

    // The destinations are the network's own subnets and its shared subnet objects.
    private static T Fill<T>(T vpnConfig, SmbVpnConfig config, SessionSecretPair sessionSecret) where T : VPNConfigBase
    {
        var splitTunnel = config.Attributes?.SplitTunnel;
        var attributes = splitTunnel?.TunnelingAttributes;
        vpnConfig.NetworkId = config.Id;
        vpnConfig.NetworkName = config.Name;
        vpnConfig.IsPublicNetwork = config.IsPublic;
        vpnConfig.DomainName = config.DomainName;
        vpnConfig.CustomDnsEnabled = config.CustomDnsEnabled;
        vpnConfig.CustomDnsSuffixes = config.CustomDnsSuffixes ?? new string[0];
        vpnConfig.VpnUsername = sessionSecret?.AccessKey;
        vpnConfig.VpnPassword = sessionSecret?.SecretKey;
        vpnConfig.SplitTunnelingEnabled = splitTunnel?.Enabled ?? false;
        vpnConfig.SplitTunnelingExclusionMode = attributes?.exclusionMode ?? false;
        vpnConfig.SplitTunnelingDestinations = (attributes?.CIDR ?? new string[0]).Concat(attributes?.cidrSharedObjects ?? new string[0]).ToArray();
        vpnConfig.SplitTunnelingFQDNs = attributes?.fqdnSharedObjects;
        vpnConfig.SplitTunnelingUpdatableObjects = attributes?.updatableObjectIds;
        vpnConfig.SplitTunnelingCidrExceptions = attributes?.Exceptions?.Select(exception => exception.Cidr).ToArray();
        return vpnConfig;
    }
}
