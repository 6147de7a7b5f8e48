/*
 * Diagnoses the local link as a chain of checks, where the first one that fails decides the error:
 * the flag provider (logged as airplane mode), then whether an adapter is found, whether it is up,
 * whether it has a gateway, and whether the gateway answers a 1000 ms ping. When the network
 * manager reports secured, the adapter is looked up by the index returned from GetMtu and the
 * gateway comes from GetLocalAddress. Otherwise the OS default adapter is used with the first item
 * of its adapter information. Every result carries a text label for the adapter type.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.EventReporters;
using IRouterHealthProbe =
    ProfileSource.IProfileSource;

namespace RouterProbes;

public class RouterProbe : IRouterHealthProbe
{
    private static readonly Logger                                         Logger = LogManager.GetCurrentClassLogger();
    private readonly        INetworkInterfaceHelper                        networkInterfaceHelper;
    private readonly        PingProbing.IPingProbe                         pingProbe;
    private readonly        Flags.Provider.IFlagProvider                   flagProvider;
    private readonly        Networking.Routes.INetworkManager              networkManager;

    public RouterProbe(
        INetworkInterfaceHelper networkInterfaceHelper,
        PingProbing.IPingProbe pingHelper,
        Flags.Provider.IFlagProvider airplaneMode,
        Networking.Routes.INetworkManager  protocolSnapshot)
    {
        this.networkInterfaceHelper = networkInterfaceHelper;
        pingProbe                   = pingHelper;
        flagProvider                = airplaneMode;
        networkManager              = protocolSnapshot;
    }

    public RouterStatus.RouterStatusResult GetProfile()
    {
        // Stays "unknown" for failures that happen before an adapter is found, including
        // exceptions thrown before the type is described.
        string adapterType = "unknown";

        try
        {
            // Checked before any adapter query, so an enabled flag wins over every other
            // condition.
            if (flagProvider.IsFlagEnabled())
            {
                Logger.Info("Router probe: airplane mode is active");
                return RouterStatus.RouterStatusResult.CreateFailure(
                    RouterStatusError.PhysicalSwitchOff,
                    adapterType);
            }

            var (adapter, gateway) = ResolveAdapterAndGateway();

            if (adapter == null)
            {
                Logger.Info("Router probe: no physical default adapter found");
                return RouterStatus.RouterStatusResult.CreateFailure(
                    RouterStatusError.NetworkInterfaceNotFound,
                    adapterType);
            }

            // From here on, every result carries the real adapter label.
            adapterType = DescribeAdapterType(adapter.InterfaceType);

            if (adapter.OperationalStatus != OperationalStatus.Up)
            {
                Logger.Info(
                    $"Router probe: default NIC is {adapter.OperationalStatus}");
                return RouterStatus.RouterStatusResult.CreateFailure(
                    RouterStatusError.NetworkInterfaceDown,
                    adapterType);
            }

            // IPAddress.Any is treated the same as a missing gateway.
            if (gateway == null || gateway.Equals(IPAddress.Any))
            {
                Logger.Info("Router probe: no default gateway found");
                return RouterStatus.RouterStatusResult.CreateFailure(
                    RouterStatusError.DefaultGatewayNotFound,
                    adapterType);
            }

            // A ping that gets no reply or throws is reported as GatewayPingNotAllowed.
            if (!PingGateway(gateway))
            {
                Logger.Info(
                    $"Router probe: gateway {gateway} did not respond");
                return RouterStatus.RouterStatusResult.CreateFailure(
                    RouterStatusError.GatewayPingNotAllowed,
                    adapterType);
            }

            Logger.Trace(
                $"Router probe: gateway {gateway} is reachable via {adapterType}");
            return RouterStatus.RouterStatusResult.CreateSuccess(adapterType);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Router probe: unexpected error during check");
            // Any unexpected exception is reported as NetworkInterfaceNotFound, with whatever
            // adapter label was known at the time.
            return RouterStatus.RouterStatusResult.CreateFailure(
                RouterStatusError.NetworkInterfaceNotFound,
                adapterType);
        }
    }

    /// <summary>
    /// Returns (null, null) only when no default adapter exists. The gateway can still be null
    /// alongside a found adapter, and the caller checks for that.
    /// </summary>
    private (INetworkAdapter adapter, IPAddress gateway) ResolveAdapterAndGateway()
    {
        if (networkManager.GetIsSecured())
        {
            // The value from GetMtu is used as an interface index, as the code stands.
            int snapshotIndex = networkManager.GetMtu();
            var  snapshotAdapter =
                networkInterfaceHelper.GetInterfaceByIndex(snapshotIndex);
            if (snapshotAdapter != null)
            {
                // The gateway in this branch is whatever GetLocalAddress returns, and may be null.
                return (snapshotAdapter, networkManager.GetLocalAddress());
            }

            Logger.Trace(
                $"Router probe: snapshot interface index {snapshotIndex} not found, " +
                "falling back to OS default");
        }

        INetworkAdapter defaultAdapter =
            networkInterfaceHelper.GetDefaultNetworkAdapter();
        if (defaultAdapter == null)
        {
            return (null, null);
        }

        var info = networkInterfaceHelper.GetAdapterInformation(defaultAdapter);

        // The first item of the adapter information is taken as the gateway address.
        return (defaultAdapter, info.Item1);
    }

    private bool PingGateway(IPAddress ip)
    {
        try
        {
            return pingProbe.Ping(ip, 1000);
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, $"Router probe: ping to {ip} threw exception");
            return false;
        }
    }

    /// <summary>
    /// Gives short labels for common link types; for example, Wwanpp and Wwanpp2 both give
    /// "cellular". Other types use the lowercased enum name, so Loopback gives "loopback".
    /// </summary>
    private static string DescribeAdapterType(NetworkInterfaceType type)
    {
        switch (type)
        {
            case NetworkInterfaceType.Wireless80211:
                return "wifi";
            case NetworkInterfaceType.Ethernet:
                return "ethernet";
            case NetworkInterfaceType.Wwanpp:
            case NetworkInterfaceType.Wwanpp2:
                return "cellular";
            default:
                return type.ToString().ToLowerInvariant();
        }
    }
}
