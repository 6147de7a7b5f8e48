/*
 * Windows Service lifetime that subscribes to power, session-change and shutdown notifications
 * from the service control manager. Each notification goes to ServiceHost2 first and then to the
 * base handler. Any exception from ServiceHost2 is logged and swallowed, so the base handler
 * always runs. Whether the service control manager may stop the service depends on a build-time
 * flag.
 */
using NLog;
using Agent.Host;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using DorlaTor.Core;
using System;
using System.ServiceProcess;

namespace WindowsServiceHost;

/// <summary>
/// Windows Service lifetime that forwards power, session-change and shutdown
/// events to the Service core.
/// </summary>
internal sealed class ServiceHostLifetime : WindowsServiceLifetime
{
    private static readonly Logger Log = NLog.LogManager.GetCurrentClassLogger();

    private readonly ServiceHost2 _service;

    public ServiceHostLifetime(
        IHostEnvironment environment,
        IHostApplicationLifetime applicationLifetime,
        ILoggerFactory loggerFactory,
        IOptions<HostOptions> optionsAccessor,
        IOptions<WindowsServiceLifetimeOptions> windowsServiceOptionsAccessor,
        ServiceHost2 service)
        : base(environment, applicationLifetime, loggerFactory, optionsAccessor, windowsServiceOptionsAccessor)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        CanHandlePowerEvent = true;
        CanHandleSessionChangeEvent = true;
        CanShutdown = true;
        // Shutdown notifications still arrive when stopping is disallowed, because CanShutdown is
        // set on its own.
        CanStop = BuildTimeFlags.AllowToStopService;
    }

    protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
    {
        try
        {
            _service.OnPowerEvent2(powerStatus);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Service.OnPowerEvent forward threw; suppressed to protect the SCM control thread");
        }
        // The reply to the power event comes from the base class, not from ServiceHost2.
        return base.OnPowerEvent(powerStatus);
    }

    protected override void OnSessionChange(SessionChangeDescription changeDescription)
    {
        try
        {
            // Only the change reason is forwarded; the session id in changeDescription is not
            // passed on.
            _service.OnSessionChange(changeDescription.Reason);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Service.OnSessionChanged forward threw; suppressed to protect the SCM control thread");
        }
        base.OnSessionChange(changeDescription);
    }

    protected override void OnShutdown()
    {
        try
        {
            _service.OnServiceShutdown();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Service.OnShutdown forward threw; suppressed to protect the SCM control thread");
        }
        // Runs after the forward even if it threw, so the base shutdown handling always happens.
        base.OnShutdown();
    }
}
