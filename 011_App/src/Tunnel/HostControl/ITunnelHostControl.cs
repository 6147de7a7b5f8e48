/*
 * Internal, disposable control of a tunnel host. Status arrives as VpnHostStatusEvent, Start takes
 * an optional cancellation token, and starting a tunnel is a separate call that takes
 * StartTunnelArgs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DorlaTor.Core.Ipc.Model;

namespace Tunnel.HostControl;

internal interface ITunnelHostControl : IDisposable
{
    void AddHostStatusHandler(EventHandler<VpnHostStatusEvent> handler);

    void RemoveHostStatusHandler(EventHandler<VpnHostStatusEvent> handler);

    Task Start(CancellationToken cancellationToken = default);

    Task StopAsync();

    Task StartTunnelAsync(StartTunnelArgs args);

    Task RestartAsync();
}
