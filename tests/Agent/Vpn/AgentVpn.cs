using System.Net;
using DnsLeakFix;
using DnsResolution;
using DorlaTor.Agent.Analytics;
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Security;
using IpRouting;
using KillSwitch;
using LanIsolation;
using LanMonitoring;
using MtuDetection;
using NetworkFilterFacade;
using NetworkMonitoring;
using NetworkRouting;
using OpenVpnConnector;
using ProfileSync;
using TunnelControl;
using VpnConnectionControl;
using VpnHostBridge;
using VpnHostEvents;
using VpnHostIpc;
using VpnService;
using WireGuardTunnel;
using Yarkon.Agent.Client;
using ConfigurationManager = DorlaTor.Core.ConfigurationManager;

namespace Tests.Agent.Vpn;

/// <summary>
/// The agent's VPN service joined as Startup2 joins it: the IVpnSvc handler over the connection
/// state machine, the WireGuard and OpenVPN connections, the tunnel controller on the VpnHost
/// client, the SDP channel, and the VPN callbacks broadcast to the pipe's clients. Startup2's
/// container can't be built here (its DNS policy step needs an STA thread, and the device context
/// loads SysIdUtils.dll), so the same classes are made with the arguments it hands them. What the
/// connections only notify or ask on other jobs' paths stays out: the SWG, snapshots and trusted
/// wired networks need the device context, the Wi-Fi scanner needs WinRT.
/// </summary>
internal sealed class AgentVpn
{
    public readonly SdpChannel Channel = new SdpChannel(null, null, ConfigurationManager.IsChinaEnvironment);
    public readonly VpnServiceHost Host;

    public AgentVpn(IServerCallInvoker invoker)
    {
        var relay = new VpnHostEventRelay();
        var controller = new WireGuardTunnelController(new VpnHostClient(new VpnHostConnector(new ProcessVerifierWrapper(), relay), relay));
        var reporter = new YarkonEventReporter(new YarkonAgentClientWrapper());
        var stateMachine = new VpnConnectionStateMachine(reporter);
        var routes = new RouteManager();
        var nics = new NetworkInterfaceHelperWrapper();
        var networkManager = new NetworkRouteCache(routes, nics);
        var killSwitch = new KillSwitchManager(null, reporter);
        var lanBlocker = new LanBlockerController(new NetworkFilterService(), new NetworkAdapterMonitor(), reporter, new LanConnectivityMonitor(reporter), null);
        var dns = new DnsResolver(IPAddress.Loopback);
        var leakFixer = new DnsLeakFixer();
        var mtuDetector = new MtuDetector(networkManager, reporter);
        var profiles = new UserProfileManager();
        var wireGuard = new WireGuardConnection(null, killSwitch, lanBlocker, dns, leakFixer, mtuDetector,
            Channel, networkManager, null, null, reporter, controller, profiles, routes, nics, stateMachine, null);
        var openVpn = new OpenVpnClient(null, killSwitch, lanBlocker, dns, leakFixer, mtuDetector,
            Channel, networkManager, reporter, null, null, profiles, routes, nics, stateMachine, null);
        Host = new VpnServiceHost(stateMachine, new VpnServiceHost.ServiceSequence(wireGuard, openVpn),
            new IpcCallbackProxyFactory(invoker).Create<IVpnSvcCallback>(), profiles, Channel);
    }
}
