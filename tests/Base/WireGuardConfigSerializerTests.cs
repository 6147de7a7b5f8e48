using System.Net;
using System.Runtime.InteropServices;
using Zenrora.WireGuard.API;
using Zenrora.WireGuard.API.Native;
using Xunit;

namespace Tests.Base;

public class WireGuardConfigSerializerTests
{
    [Fact]
    public void ConfigWithPeerAndAllowedIpsRoundTripsThroughTheNativeLayout()
    {
        var config = new WireGuardConfig
        {
            PrivateKey = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray(),
            ListenPort = 51820,
            Peers =
            [
                new WireGuardPeer
                {
                    PublicKey = Enumerable.Range(100, 32).Select(i => (byte)i).ToArray(),
                    PersistentKeepalive = 10,
                    Endpoint = new IPEndPoint(IPAddress.Loopback, 443),
                    AllowedIps =
                    [
                        new WireGuardAllowedIp { Address = IPAddress.Parse("10.1.0.0"), Cidr = 16 },
                        new WireGuardAllowedIp { Address = IPAddress.Parse("fd00::"), Cidr = 64 },
                    ],
                },
            ],
        };

        int size = ConfigSerializer.ComputeSerializedSize(config);
        Assert.Equal(80 + 136 + 2 * 24, size);
        IntPtr buffer = Marshal.AllocHGlobal(size);
        try
        {
            unsafe { new Span<byte>((void*)buffer, size).Clear(); }
            ConfigSerializer.Serialize(config, buffer, size);
            WireGuardConfig back = ConfigSerializer.Deserialize(buffer, size);

            Assert.Equal(config.PrivateKey, back.PrivateKey);
            Assert.Null(back.PublicKey);
            Assert.Equal((ushort)51820, back.ListenPort);
            WireGuardPeer peer = Assert.Single(back.Peers);
            Assert.Equal(config.Peers[0].PublicKey, peer.PublicKey);
            Assert.Equal(10, peer.PersistentKeepalive);
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, 443), peer.Endpoint);
            Assert.Equal(new[] { "10.1.0.0/16", "fd00::/64" }, peer.AllowedIps.Select(a => $"{a.Address}/{a.Cidr}"));
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    [Fact]
    public void LinkLocalEndpointScopeIdIsWrittenAfterTheAddressNotInFlowInfo()
    {
        var endpoint = new IPEndPoint(IPAddress.Parse("fe80::1%7"), 51820);
        var config = new WireGuardConfig
        {
            Peers = [new WireGuardPeer { PublicKey = new byte[32], Endpoint = endpoint }],
        };

        int size = ConfigSerializer.ComputeSerializedSize(config);
        IntPtr buffer = Marshal.AllocHGlobal(size);
        try
        {
            unsafe { new Span<byte>((void*)buffer, size).Clear(); }
            ConfigSerializer.Serialize(config, buffer, size);

            // sockaddr_in6 at interface (80) + peer endpoint offset (72): flow info at 4, scope id at 24.
            Assert.Equal(0, Marshal.ReadInt32(buffer, 80 + 72 + 4));
            Assert.Equal(7, Marshal.ReadInt32(buffer, 80 + 72 + 24));
            Assert.Equal(endpoint, Assert.Single(ConfigSerializer.Deserialize(buffer, size).Peers).Endpoint);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
}
