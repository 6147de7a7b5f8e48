/*
 * Decides whether the internet is reachable by running two checks at once: a TCP connect to public
 * endpoints and DNS resolution of the host taken from the SDP channel's address. Both checks are
 * awaited together, then judged in a fixed order, so a TCP failure is reported ahead of a DNS
 * failure. Before probing, a local source address is chosen: the network manager's gateway address
 * when it reports secured, otherwise the default adapter's IPv4 address, otherwise none. Any
 * unexpected exception is reported as unreachable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.EventReporters;
using DorlaTor.Core.Sdp;
using InternetStatus;
using IInternetHealthProbe =
    InternetProbing.InternetProbe;

namespace InternetProbes;

public class InternetProbe : IInternetHealthProbe
{
    private static readonly  Logger                                    Logger = LogManager.GetCurrentClassLogger();
    private readonly         TcpConnect.ITcpConnector        tcpConnector;
    private readonly         DnsProbeContracts.DnsResolver          dnsResolver;
    private readonly         ISdpChannel<SdpChannelState>              sdpChannel;
    private readonly         INetworkInterfaceHelper                   networkInterfaceHelper;
    private readonly         Networking.Routes.INetworkManager         networkManager;

    /// <summary>
    /// The TCP check passes if any one of these endpoints accepts a connection within 2000 ms.
    /// </summary>
    private static readonly (string Host, int Port)[] PublicEndpoints =
    {
        ("1.1.1.1", 443),
        ("8.8.8.8", 443)
    };

    public InternetProbe(
        TcpConnect.ITcpConnector        tcp,
        DnsProbeContracts.DnsResolver          dns,
        ISdpChannel<SdpChannelState>              sdpChannel,
        INetworkInterfaceHelper                   networkInterfaceHelper,
        Networking.Routes.INetworkManager         protocolSnapshot)
    {
        tcpConnector                = tcp;
        dnsResolver                 = dns;
        this.sdpChannel             = sdpChannel;
        this.networkInterfaceHelper = networkInterfaceHelper;
        networkManager              = protocolSnapshot;
    }

    public InternetCheckResult RunCheck()
    {
        // A null SDP address becomes an empty string so the failure detail is never null;
        // ExtractHost then returns null for it and the DNS check is skipped.
        string originalSdpHost = sdpChannel.SdpAddress ?? string.Empty;
        string sdpHost         = ExtractHost(originalSdpHost);

        IPAddress sourceAddress = ResolveSourceAddress();

        try
        {
            // Position matters: index 0 is the TCP check and index 1 the DNS check. With no host,
            // the DNS slot is an already completed true task, so only TCP decides.
            Task<bool>[] checks =
            {
                AnyPublicEndpointReachableAsync(sourceAddress),
                sdpHost != null
                    ? Task.Run(() => ResolvesHost(sdpHost))
                    : Task.FromResult(true)
            };

            // If either task faults, WaitAll throws and the catch below reports the connection as
            // unreachable.
            Task.WaitAll(checks);

            // TCP failure is checked first, so it is reported even when DNS also failed.
            if (!checks[0].Result)
            {
                Logger.Info("Internet probe: all public TCP probes failed");
                return InternetCheckResult.CreateFailure(
                    InternetStatusError.InternetConnectionUnreachable,
                    sdpHost ?? originalSdpHost);
            }

            if (sdpHost != null && !checks[1].Result)
            {
                Logger.Info($"Internet probe: DNS resolution failed for SDP host {sdpHost}");
                return InternetCheckResult.CreateFailure(
                    InternetStatusError.DnsResolutionFailed,
                    sdpHost);
            }

            Logger.Trace("Internet probe: public TCP succeeded and SDP host resolved");
            // Success carries the full original SDP address, while failures carry the extracted
            // host when there is one.
            return InternetCheckResult.CreateSuccess(originalSdpHost);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Internet probe: unexpected error during check");
            return InternetCheckResult.CreateFailure(
                InternetStatusError.InternetConnectionUnreachable,
                sdpHost ?? originalSdpHost);
        }
    }

    private async Task<bool> AnyPublicEndpointReachableAsync(IPAddress sourceAddress)
    {
        var probes = PublicEndpoints
            .Select(t => Task.Run(() => TryConnectEndpoint(t.Host, t.Port, sourceAddress)))
            .ToList();

        while (probes.Count > 0)
        {
            var winner = await Task.WhenAny(probes).ConfigureAwait(false);
            probes.Remove(winner);
            // Reading Result does not block here, because WhenAny returned this task already
            // completed.
            if (winner.Result) return true;
        }

        return false;
    }

    /// <summary>
    /// Turns a thrown exception into false, so one failing endpoint cannot fault the WhenAny loop.
    /// </summary>
    private bool TryConnectEndpoint(string host, int port, IPAddress sourceAddress)
    {
        try
        {
            return tcpConnector.TryConnect(host, port, 2000, sourceAddress);
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, $"Internet probe: TCP connect to {host}:{port} threw exception");
            return false;
        }
    }

    private IPAddress ResolveSourceAddress()
    {
        try
        {
            if (networkManager.GetIsSecured())
            {
                IPAddress source = networkManager.GetGatewayAddress();
                // IPAddress.Any counts as having no gateway and falls through to the default
                // adapter.
                if (source != null && !Equals(source, IPAddress.Any))
                {
                    return source;
                }
            }

            INetworkAdapter defaultAdapter = networkInterfaceHelper.GetDefaultNetworkAdapter();
            return defaultAdapter == null
                ? null
                : networkInterfaceHelper.GetIpv4Address(defaultAdapter);
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Internet probe: failed to resolve underlay IP, probing unbound");
            return null;
        }
    }

    /// <summary>
    /// Uses a 2000 ms timeout and maps exceptions to false, the same as an unresolvable host.
    /// </summary>
    private bool ResolvesHost(string host)
    {
        try
        {
            return dnsResolver.HasResolvableAddress(host, 2000);
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, $"Internet probe: DNS resolution for {host} threw exception");
            return false;
        }
    }

    private static string ExtractHost(string sdpAddress)
    {
        if (string.IsNullOrEmpty(sdpAddress))
        {
            return null;
        }

        if (Uri.TryCreate(sdpAddress, UriKind.Absolute, out Uri parsed) &&
            !string.IsNullOrEmpty(parsed.Host))
        {
            return parsed.Host;
        }

        return null;
    }
}
