using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Castle.DynamicProxy;
using DiagnosticsCollection;
using DiagnosticsLogs;
using DnsLeakFix;
using DorlaTor.Agent.Analytics;
using DorlaTor.Core;
using DorlaTor.Core.Connectivity;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.NamedPipesIpc;
using DeviceState;
using Firewall;
using KillSwitch;
using LanIsolation;
using LogsCollection;
using Monitoring.Watchers;
using ProfileSync;
using PublicIpLookup;
using ServiceConfiguration;
using SessionChange;
using SwgAgent;
using UiCallbacks;
using UiSessions;
using UserProfileHost;
using VpnService;
using WifiIpcService;
using Yarkon.Agent.Client;
using ZipArchiving;

namespace Tests.Agent.Handlers
{
    /// <summary>
    /// Takes the place of a collaborator whose class cannot be built here: answers each member
    /// with the value set for its name, else with a completed task or the type's default, and
    /// records the calls.
    /// </summary>
    public sealed class Stand : IInterceptor
    {
        private static readonly ProxyGenerator Generator = new ProxyGenerator();
        private readonly Dictionary<string, object> answers = new Dictionary<string, object>();
        private readonly ConcurrentDictionary<string, TaskCompletionSource<object[]>> calls = new();

        /// <summary>Every call, in order.</summary>
        public readonly ConcurrentQueue<(string Member, object[] Args)> Log = new();

        public T As<T>() where T : class => Generator.CreateInterfaceProxyWithoutTarget<T>(this);

        public Stand Answer(string member, object value)
        {
            answers[member] = value;
            return this;
        }

        /// <summary>The arguments of the first call of the member.</summary>
        public Task<object[]> Called(string member) => Signal(member).Task.WaitAsync(TimeSpan.FromSeconds(30));

        private TaskCompletionSource<object[]> Signal(string member) =>
            calls.GetOrAdd(member, _ => new TaskCompletionSource<object[]>(TaskCreationOptions.RunContinuationsAsynchronously));

        public void Intercept(IInvocation invocation)
        {
            Log.Enqueue((invocation.Method.Name, invocation.Arguments));
            Signal(invocation.Method.Name).TrySetResult(invocation.Arguments);
            var type = invocation.Method.ReturnType;
            if (answers.TryGetValue(invocation.Method.Name, out var value))
            {
                invocation.ReturnValue = value;
            }
            else if (type == typeof(Task))
            {
                invocation.ReturnValue = Task.CompletedTask;
            }
            else if (type.IsValueType && type != typeof(void))
            {
                invocation.ReturnValue = Activator.CreateInstance(type);
            }
        }
    }

    /// <summary>
    /// The agent's IPC handlers on the main pipe, sign-in included, each given what Startup2
    /// gives it. Startup2 itself stops here at its first Windows step (DnsLeakFixer's policy
    /// change on an STA thread), and the device context it hands every handler at the native
    /// installation id (SysIdUtils.dll), so the handlers are built directly. Collaborators that
    /// stop at Windows here (device context, VPN host, firewall, adapter monitor) are Stands;
    /// SwgManager is its bare instance (its full constructor starts the SWG engine, swglib.dll);
    /// what the jobs here never reach is null.
    /// </summary>
    public sealed class AgentHandlers : IDisposable
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
        private readonly List<IDisposable> clients = new List<IDisposable>();

        public readonly IpcServer Server = new IpcServer(DorlaTorProcess.MainPipeName);
        public readonly ServerCallInvoker Invoker;
        public readonly YarkonEventReporter Reporter = new YarkonEventReporter(new YarkonAgentClientWrapper());
        public readonly Stand Device = new Stand();
        public readonly Stand Vpn = new Stand();
        public readonly Stand DpcBundle = new Stand();
        public readonly UserProfileManager Profiles;
        public readonly UserProfileService ProfileService;
        public readonly PublicIpService PublicIp;
        public readonly UiSessionManager UiSessions;
        public readonly LogsCollectionService LogsCollection;
        public readonly GlobalConfigManager GlobalConfig = new GlobalConfigManager();
        public readonly LoginService Login;

        private AgentHandlers(UserProfile profile)
        {
            Invoker = new ServerCallInvoker(Server);
            var device = Device.As<IDeviceContextState>();
            var callbacks = new IpcCallbackProxyFactory(Invoker);
            var uiCallbacks = new UiCallbackProxy(callbacks.Create<ISvcToUiCallbacks>());
            var killSwitch = new KillSwitchManager(null, Reporter);
            var lanBlocker = new LanBlockerController(new Stand().As<IFirewallRuleManager>(), new Stand().As<IMonitorWatcher>(), Reporter, null, null);
            var wifi = new WifiSvcHandler(Invoker, uiCallbacks, null, Reporter);
            var serviceConfig = new ServiceConfigService(killSwitch, lanBlocker, new DnsLeakFixer(), null, Invoker, wifi, Reporter);
            var userConfig = new DorlaTor.Core.Configuration.UserConfigManager();
            var evaluator = new ConnectionDecisionEvaluator(new VpnConnectionStateMachine(Reporter), Reporter);
            var swg = new SwgManager();
            Profiles = new UserProfileManager(device, userConfig, null, serviceConfig, null, Reporter, uiCallbacks);
            Profiles.SetCurrentUserProfile(profile);
            ProfileService = new UserProfileService(Profiles, Vpn.As<IVpnServiceHost>(), null, Invoker, evaluator);
            PublicIp = new PublicIpService(device, Reporter, new Lazy<ChinaGeo.ChinaGeoDetector>(() => null));
            UiSessions = new UiSessionManager(null, uiCallbacks, uiCallbacks, swg, Reporter, null, null, null, null, device, new SessionChangeNotifier(), null);
            LogsCollection = new LogsCollectionService(uiCallbacks, serviceConfig, Profiles, device, Reporter,
                new LogsCollector(new DiagnosticsCollector(device), serviceConfig, null), new LogArchiver());
            // The sign-in (ILoginSvc): what only a completed sign-in reaches (the SWG's offline
            // start) is null; the DPC bundle control, which stops at dpc.dll, is a Stand.
            var autoLogout = new AutoLogoutService(uiCallbacks, Reporter);
            var idleTime = new IdleTimeProvider();
            var eventReporting = new EventReportingService(Profiles, Invoker, Reporter);
            var channel = new SdpChannel(eventReporting, evaluator, DorlaTor.Core.ConfigurationManager.IsChinaEnvironment);
            var channelManager = new SdpV2Manager(device, userConfig, Profiles, Reporter, swg);
            var configuration = DorlaTor.Core.Configuration.ConfigurationManagerFactory.Create(Reporter);
            var trustedNetworks = new TrustedNetworks.TrustedNetworkMonitor(Reporter, new Lazy<ISdpChannel<SdpChannelState>>(() => channel),
                null, new Stand().As<ServerConnectivity.NetworkSettingsStore>(), false, evaluator);
            Login = new LoginService(channel, channelManager, device, DpcBundle.As<SdpBundles.ISdpBundleControl>(), swg, Vpn.As<IVpnServiceHost>(), killSwitch, lanBlocker,
                uiCallbacks, Profiles, new ISessionListener[] { eventReporting, wifi }, trustedNetworks, callbacks.Create<ILoginSvcCallback>(),
                userConfig, GlobalConfig, null, eventReporting, wifi, autoLogout, new TenantInfoManager(device, Reporter, userConfig, channelManager),
                new IdleLogoutService(autoLogout, idleTime), idleTime, Reporter, new InMemoryPreLoginStateStore(), configuration,
                new FileSystemAdapter.FileSystemOperations(), new AgentConfigChecker(new HttpClientWrapper()),
                new ConfigSnapshotReporter(channel, Profiles, GlobalConfig, Reporter, autoLogout),
                new SilentSsoConfigProvider(GlobalConfig, new SsoConfigStore(configuration)), new Auth0TokenExchangeClient(), evaluator);
            // ServiceHost2.RunStartupAsync registers these; the others register themselves.
            Invoker.RegisterCallHandler(typeof(DorlaTor.Core.Ipc.Service.ISvcToUiHub), UiSessions);
            Invoker.RegisterCallHandler(typeof(DorlaTor.Core.Ipc.Service.ILoginSvc), Login);
            Invoker.RegisterCallHandler(typeof(DorlaTor.Core.Ipc.Service.IPublicIpSvc), PublicIp);
            Invoker.RegisterCallHandler(typeof(DorlaTor.Core.Ipc.Service.ILogsCollectionSvc), LogsCollection);
        }

        /// <summary>
        /// Starts the pipe, trying again while the pipe of a server just disposed is still being
        /// released. The profile is the one the profile manager holds when the handlers are made.
        /// </summary>
        public static async Task<AgentHandlers> StartAsync(Action<AgentHandlers> register = null, UserProfile profile = null)
        {
            for (int attempt = 0; ; attempt++)
            {
                var agent = new AgentHandlers(profile);
                register?.Invoke(agent);
                agent.Server.Start();
                try
                {
                    await agent.Server.InitializationTask.WaitAsync(Timeout);
                    return agent;
                }
                catch (Exception) when (attempt < 20)
                {
                    agent.Dispose();
                    await Task.Delay(100);
                }
            }
        }

        /// <summary>
        /// A client on the main pipe, as the desktop client holds one: its UI and profile
        /// callbacks go to the returned Stand.
        /// </summary>
        public async Task<(ClientCallInvoker Calls, Stand Callbacks)> ConnectUiAsync()
        {
            var client = new IpcClient(DorlaTorProcess.MainPipeName, true);
            clients.Add(client);
            await client.ConnectAsync().WaitAsync(Timeout);
            var invoker = new ClientCallInvoker(client);
            var callbacks = new Stand();
            invoker.Subscribe(typeof(ISvcToUiCallbacks), callbacks.As<ISvcToUiCallbacks>());
            invoker.Subscribe(typeof(IUserProfileCallback), callbacks.As<IUserProfileCallback>());
            return (invoker, callbacks);
        }

        public void Dispose()
        {
            clients.ForEach(c => c.Dispose());
            Invoker.Dispose();
            Server.Dispose();
        }
    }
}
