/*
 * Builds the host's dependency-injection container, registering its components as singletons. A
 * few objects are built eagerly here (the DNS resolver handler, the DNS leak fixer, the IPC server
 * and its call invoker), so every resolve hands out those exact instances. Most interface
 * registrations forward to the concrete singleton through the provider, so the interface and the
 * concrete type resolve to one object. The UI and login callback interfaces are obtained from
 * ServiceLocator rather than constructed by the container. Three components are registered as
 * ISessionEventSink, and resolving IEnumerable<ISessionEventSink> yields them in registration
 * order.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using DpcSecurity;
using Identity;
using DorlaTor.Core;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.InterProcessCommunication;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.Sdp;
using DorlaTor.Service;
using SnowplowReporting;
using UserProfileContracts;

namespace DorlaTor.Host
{
    public class Startup
    {
        // This method gets called by the runtime. Use this method to add services to the container.
        // For more information on how to configure your application, visit https://go.microsoft.com/fwlink/?LinkID=398940
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<Bootstrapper>();
            var dns = new DnsResolverHandler(new[] { IPAddress.Parse("8.8.8.8") });
            var dnsLeakFix = new DnsLeakFixer();
            // A null setting (not configured) leaves the leak fix enabled, so only an explicit
            // false turns it off; the value is read once, at configuration time.
            dnsLeakFix.SetEnabled(ServiceSettings.Instance.DnsLeakFixEnabled ?? true);
            services.AddSingleton(p => dns);
            services.AddSingleton<KillSwitch>();
            services.AddSingleton(p => dnsLeakFix);
            services.AddSingleton<SessionTracker>();
            services.AddSingleton<ClientConnectionMonitor>();
            // One IpcServer on the main pipe serves both the IIpcServer forwarding below and the
            // ServerCallInvoker, so handlers registered on the invoker answer calls arriving over
            // this pipe.
            var ipcIo = new IpcServer(DorlaTorProcess.MainPipeName);
            services.AddSingleton(ipcIo);
            services.AddSingleton<IIpcServer>(p => p.GetService<IpcServer>());
            services.AddSingleton(new ServerCallInvoker(ipcIo, false));
            services.AddSingleton<IServerCallInvoker>(p => p.GetService<ServerCallInvoker>());
            services.AddSingleton<ServiceLocator>();
            // The singleton lifetime caches whatever ServiceLocator.Resolve returns on the first
            // request for each of these callback interfaces.
            services.AddSingleton<ILoginSvcCallback>(ResolveService<ILoginSvcCallback>);
            services.AddSingleton<ISvcToUiCallbacks>(ResolveService<ISvcToUiCallbacks>);
            services.AddSingleton<IVpnSvcCallback>(ResolveService<IVpnSvcCallback>);
            ServiceRegistrar.Register<ConfigSource, IServiceConfigSvc>(services);
            ServiceRegistrar.Register<SessionRestorer, IpcClientConnector>(services);
            services.AddSingleton<ServiceStartupTask>();
            services.AddSingleton<InterProcOsqueryClient>();
            services.AddSingleton<IOsquerySvc>(p => p.GetService<InterProcOsqueryClient>());
            services.AddSingleton<NetworkMonitor>();
            services.AddSingleton<SnowplowReporter>();
            services.AddSingleton<ISnowplowSvc>(p => p.GetService<SnowplowReporter>());
            services.AddSingleton<SdpChannel>();
            services.AddSingleton<DpcSecurityChecker>();
            services.AddSingleton<SvcToUiHubImpl>();
            services.AddSingleton<ISvcToUiHub>(p => p.GetService<SvcToUiHubImpl>());
            ServiceRegistrar.Register<UiCallbackSink, CallbackSinkBinder<ISvcToUiCallbacks>>(services);
            ServiceRegistrar.Register<SvcToUiHubImpl, ISvcToUiHub>(services);
            services.AddSingleton<ReconnectState>();
            ServiceRegistrar.Register<ConnectionSettingsService, IUserProfileStore>(services);
            services.AddSingleton<DnsManager>();
            services.AddSingleton<ProfileStore>();
            services.AddSingleton<AgentUpdater>();
            services.AddSingleton<IEnumerable<ServiceEntry>, VpnServiceHandler.ServiceEntryCollection>();

            ServiceRegistrar.RegisterWith<VpnServiceHandler, IVpnSvc, VpnConnectionService>(services);
            ServiceRegistrar.Register<AgentUpdatesHandler, IAgentUpdatesSvc>(services);
            ServiceRegistrar.Register<LocalStore, IUserProfileSvc>(services);
            ServiceRegistrar.Register<PowerEventHandler, IPowerNotifications>(services);
            
            // Each factory returns the provider's instance of the concrete type, so these objects
            // share state with their other registrations and receive session events in this order.
            services.AddSingleton<ISessionEventSink>(p => p.GetService<VpnServiceHandler>());
            services.AddSingleton<ISessionEventSink>(p => p.GetService<SnowplowReporter>());
            services.AddSingleton<ISessionEventSink>(p => p.GetService<AgentUpdatesHandler>());

            ServiceRegistrar.RegisterWith<LoginHandler, ILoginSvc, LoginManager>(services);
            services.AddSingleton<ShutdownHandler>();
            services.AddSingleton<NetworkMonitor>();
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env, ILoggerFactory loggerFactory, IServiceProvider sp)
        {
        }

        /// <summary>
        /// Used as a factory for callback interfaces: it fetches the ServiceLocator singleton
        /// registered above and delegates the lookup to it.
        /// </summary>
        internal static T ResolveService<T>(IServiceProvider sp)
        {
            return sp.GetService<ServiceLocator>().Resolve<T>();
        }
    }
}
