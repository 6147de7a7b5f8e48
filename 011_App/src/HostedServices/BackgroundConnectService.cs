/*
 * Ties a ServiceHost2 instance to the generic host's lifetime. When the host starts, ExecuteAsync
 * calls Start synchronously and logs any exception as fatal instead of passing it on. On stop,
 * Stop2 runs first, then the base class finishes its own stop handling.
 */
using NLog;
using Agent.Host;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace HostedServices;

internal sealed class BackgroundConnectService : BackgroundService
    {
        private static readonly Logger Log = NLog.LogManager.GetCurrentClassLogger();
        private readonly ServiceHost2 _service;

        public BackgroundConnectService(ServiceHost2 service)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
        }

        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                _service.Start();
            }
            catch (Exception ex)
            {
                // Log — do NOT rethrow, so the host keeps running instead of
                // crashing into a restart loop.
                Log.Fatal(ex, "Service.Start threw during host startup; host continues to avoid a crash-restart loop.");
            }
            // The returned task is already complete, so background work counts as finished at once
            // and stoppingToken is never observed here.
            return Task.CompletedTask;
        }

        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            // Stop2 runs before base.StopAsync, so the service is stopped even though the execute
            // task has long completed.
            _service.Stop2();
            await base.StopAsync(cancellationToken).ConfigureAwait(false);
        }
    }
