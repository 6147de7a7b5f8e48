/*
 * Registers the host's components in a dependency-injection container, almost all of them as
 * singletons, so that one shared instance serves every consumer. Many lines forward an interface
 * or base type to a concrete registration through a factory, so both resolve to the same object. A
 * DNS resolver, a DNS leak fixer and the IPC server are built before the container exists and are
 * handed to it as ready instances. Callback interfaces for login, UI and VPN are not built by the
 * container; they come from the IPC client factory.
 */
using System;
using System.Collections.Generic;
using System.Net;
using EventReporting;
using LoginServices;
using Microsoft.Extensions.DependencyInjection;
using Zenrora.CrossSolution;
using DorlaTor.Core;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.InterProcessCommunication;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Service;
using SwgEngine;

namespace AlveDorHost;

public class Startup
{
    /// <summary>
    /// Only records registrations; nothing here is constructed until the built provider first
    /// resolves it, except the objects created with new in this method.
    /// </summary>
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<DeviceContextService>();
        // These two factories look up the concrete DeviceContextService registration, so
        // IDeviceContext and IDeviceContextAdapter resolve to the same single instance rather than
        // to two separate objects.
        services.AddSingleton<IDeviceContext>(p => p.GetRequiredService<DeviceContextService>());
        services.AddSingleton<IDeviceContextAdapter>(p => p.GetRequiredService<DeviceContextService>());

        // The resolver gets one fixed upstream address and is built here, outside the container;
        // the registration below returns this exact object.
        var dns = new DnsResolver(new[] { IPAddress.Parse("8.8.8.8") });
        var dnsLeakFix = new DnsLeakFixer();
        // A null setting counts as enabled, so the fixer is on unless the setting is explicitly
        // false. It is configured before registration so every consumer sees the same state.
        dnsLeakFix.SetEnabled(ServiceSettings.Instance.DnsLeakFixEnabled ?? true);

        services.AddSingleton<SystemInfoService>();
        // The null-forgiving operator only silences the compiler. If the concrete type were not
        // registered, GetService would return null and that null would be injected as the result.
        services.AddSingleton<AgentServiceClient>(p => p.GetService<SystemInfoService>()!);
        services.AddSingleton<NetworkHealthMonitor>();
        services.AddSingleton<HealthChecker>(p => p.GetService<NetworkHealthMonitor>()!);
        services.AddSingleton<AppUpdateChecker>();
        services.AddSingleton<DnsResolver>(_ => dns);
        services.AddSingleton<ISessionTracker>();
        services.AddSingleton<WindowsServiceWatcher>();
        services.AddSingleton<KillSwitchManager>(p => p.GetService<WindowsServiceWatcher>()!);
        services.AddSingleton<RouteTableManager>();
        services.AddSingleton<TunnelAdapter>(p => p.GetService<RouteTableManager>()!);
        services.AddSingleton<ConnectionTracker>();
        services.AddSingleton<DnsLeakFixer>(_ => dnsLeakFix);
        services.AddSingleton<SplitTunnelRules>(p => p.GetService<DnsLeakFixer>()!);
        services.AddSingleton<SessionTimer>();
        services.AddSingleton<ProxyConfigurator>(p => p.GetService<SessionTimer>()!);
        services.AddSingleton<FirewallRuleSet>();
        services.AddSingleton<AutoConnectPolicy>(p => p.GetService<FirewallRuleSet>()!);

        services.AddSingleton<UserConfigManager>();
        services.AddSingleton<GlobalConfigManager>();
        services.AddSingleton<SwgConfigManager>();

        services.AddSingleton<IAccountStore, AccountStore>();
        services.AddSingleton<SwgManager>();
        services.AddSingleton<SplashScreenController>();
        services.AddSingleton<TrayIconHost>();

        // The server is bound to the process's main pipe name. Because it is created eagerly, the
        // invoker below can be given the very same server instance.
        var ipcServer = new IpcServer(DorlaTorProcess.MainPipeName);
        services.AddSingleton(ipcServer);
        services.AddSingleton<IIpcServer>(p => p.GetService<IpcServer>()!);
        services.AddSingleton(new ServerCallInvoker(ipcServer, false));
        services.AddSingleton<IServerCallInvoker>(p => p.GetService<ServerCallInvoker>()!);
        services.AddSingleton<IpcClientFactory>();
        // A method group fits the Func<IServiceProvider, T> factory shape, so each callback
        // interface is resolved through ResolveCallbacks on its first request.
        services.AddSingleton<ILoginSvcCallback>(ResolveCallbacks<ILoginSvcCallback>);
        services.AddSingleton<ISvcToUiCallbacks>(ResolveCallbacks<ISvcToUiCallbacks>);
        services.AddSingleton<IVpnSvcCallback>(ResolveCallbacks<IVpnSvcCallback>);
        services.AddSingletonSameInstance<IConfigClient, IServiceConfigSvc>();
        services.AddSingletonSameInstance<IWifiSecurityService, IWifiSvc>();
        services.AddSingleton<VpnEngine>();
        services.AddSingleton<VpnTunnelFactory>(p => p.GetService<VpnEngine>()!);
        services.AddSingleton<DpcInformer>();
        services.AddSingleton<IDpcInformerSvc>(p => p.GetService<DpcInformer>()!);
        services.AddSingleton<ProxyMonitor>();
        services.AddSingleton<EventReporter>();
        services.AddSingleton<IEventReportingSvc>(p => p.GetService<EventReporter>()!);

        services.AddSingleton<SdpChannel>();
        services.AddSingleton<ISdpChannel<SdpChannelState>>(p => p.GetService<SdpChannel>()!);
        services.AddSingleton<SdpBootstrapper>();
        services.AddSingleton<ISdpV2Manager>(p => p.GetService<SdpBootstrapper>()!);
        services.AddSingleton<SdpRouter>();
        services.AddSingleton<IUserSession, UserSession>();
        services.AddSingleton<IPolicyStore, PolicyStore>();
        services.AddSingleton<BillingClient>();

        // The helper is given one concrete type and several service types. Going by its name, it
        // registers a single shared instance under each of them.
        services.AddSingletonSameInstance<IUiHub, ISvcToUiHub, ISvcToUiHubEx>();
        services.AddSingletonSameInstance<IUiCallbackBridge, CallbackHolder<ISvcToUiCallbacks>>();

        // This factory forwards to the PublicIpProvider registration made on the next line; order
        // within the method does not matter, because factories run only at resolve time.
        services.AddSingleton<IPublicIpSvc>(p => p.GetService<PublicIpProvider>()!);
        services.AddSingletonSameInstance<PublicIpProvider, IPublicIpSvc>();

        services.AddSingleton<IConfigSvc>(p => p.GetService<ConfigServiceImpl>()!);
        services.AddSingletonSameInstance<ConfigServiceImpl, IConfigSvc>();

        services.AddSingleton<ILogsCollectionSvc>(p => p.GetService<LogsCollector>()!);
        services.AddSingletonSameInstance<LogsCollector, ILogsCollectionSvc>();
        services.AddSingleton<UpdateScheduler>();
        services.AddSingleton<PowerMonitor>();
        services.AddSingleton<SessionTimer>();
        services.AddSingleton<DriverInstaller>();
        services.AddSingleton<ITenantSessionOrchestrator>();
        services.AddSingletonSameInstance<IHostEvents, HostEvents>();
        services.AddSingletonSameInstance<NetworkInterfaceHelperWrapper, INetworkInterfaceHelper>();
        services.AddSingleton<ProxyAuthenticator>();
        services.AddSingleton<FirewallService>();
        services.AddSingleton<IFirewallService>(p => p.GetService<FirewallService>()!);
        services.AddSingleton<ThemeManager>();
        // A request for the enumerable of plugin modules gets a ModuleList instance rather than a
        // collection assembled from separate IPluginModule registrations.
        services.AddSingleton<IEnumerable<IPluginModule>, ILoginSessionHandler.ModuleList>();
        services.AddSingletonSameInstance<ILoginSessionHandler, IVpnSvc, IUiLauncher>();
        services.AddSingletonSameInstance<AgentUpdatesImpl, IAgentUpdatesSvc>();
        services.AddSingletonSameInstance<UserProfileImpl, IUserProfileSvc>();
        services.AddSingletonSameInstance<PowerNotifier, IPowerNotifications>();
        services.AddSingletonSameInstance<IWindowStateStore, WindowStateHost>();
        services.AddSingletonSameInstance<IHotkeyManager, HotkeyManager>();

        // Five registrations share IUserSessionAware. Asking for IEnumerable<IUserSessionAware>
        // yields all five in this order, while asking for a single IUserSessionAware yields only
        // the last one, the Wi-Fi security service.
        services.AddSingleton<IUserSessionAware>(p => p.GetService<DeviceContextService>()!);
        services.AddSingleton<IUserSessionAware>(p => p.GetService<ILoginSessionHandler>()!);
        services.AddSingleton<IUserSessionAware>(p => p.GetService<EventReporter>()!);
        services.AddSingleton<IUserSessionAware>(p => p.GetService<AgentUpdatesImpl>()!);
        services.AddSingleton<IUserSessionAware>(p => p.GetService<IWifiSecurityService>()!);

        services.AddSingletonSameInstance<LoginSvc, ILoginSvc, LoginStateStore>();

        // Consumers can take this Lazy without building the SDP channel; the channel is resolved
        // only on the first read of Value, and that one result is kept for later reads.
        services.AddSingleton<Lazy<ISdpChannel<SdpChannelState>>>(provider => new (() => provider.GetRequiredService<ISdpChannel<SdpChannelState>>()));

        services.AddSingleton<ITrustedNetworkManager>();
        services.AddSingleton<ProxyMonitor>();
        services.AddSingleton<NetworkProbe>(p => p.GetService<ProxyMonitor>()!);
        services.AddSingleton<DiagnosticsCollector>();
        services.AddSingleton<WifiAdapter>(p => p.GetService<DiagnosticsCollector>()!);
        services.AddSingleton<IWifiScannerSvc>(p => p.GetService<WifiScannerImpl>()!);
        services.AddSingletonSameInstance<WifiScannerImpl, IWifiScannerSvc>();
        services.AddSingletonSameInstance<IWifiStatusProvider, WifiStatusProvider>();
        services.AddSingletonSameInstance<AppUpdateChecker, ISessionKeeper>();
        services.AddSingleton<IIdleTimeProvider2>();
        // IIdleTimeProvider is served by whatever IIdleTimeProvider2 resolves to, so the two
        // interfaces share one object.
        services.AddSingleton<IIdleTimeProvider>(p => p.GetService<IIdleTimeProvider2>()!);
        services.AddSingletonSameInstance<IPerimeterHost, IIdleMonitor>();
        services.AddSingletonSameInstance<ProcessExtensionsInstance, IProcessExtensions>();
    }

    /// <summary>
    /// Used as the factory for the IPC callback interfaces. It asks the shared IpcClientFactory for
    /// a callback of type T, so the container caches whatever object the factory returns as that
    /// singleton.
    /// </summary>
    internal static T ResolveCallbacks<T>(IServiceProvider provider) where T : class
    {
        return provider.GetService<IpcClientFactory>()!.GetCallback<T>();
    }
}
