using System;
using ComBridge.Handlers;
using DorlaTor.Agent.Analytics;
using DorlaTor.Core.Ipc.Model;
using ModuleContracts;
using NetworkRouting;
using VpnFramework;

namespace FireflyIntegration
{
    /// <summary>
    /// The Firefly security engine: the common engine steps of SwgEngineBase over the native SWG
    /// COM module. A configuration update goes to the module without a completion report.
    /// </summary>
    internal class FireflyService : SwgEngineBase<SwgModuleWrapper>
    {
        private readonly string logLevel;
        private readonly NetworkRouteCache routeCache;
        private readonly Action<UserNotification> securityNotification;

        public FireflyService(IComCallback swgModule, YarkonEventReporter eventReporter, string logLevel,
            NetworkRouteCache routeCache, Action<UserNotification> securityNotification)
            : base(new SwgModuleWrapper(swgModule), eventReporter, "Firefly")
        {
            this.logLevel = logLevel;
            this.routeCache = routeCache;
            this.securityNotification = securityNotification;
        }

        public override bool IsConfigurationValid(string config)
        {
            securityEngine.CancelProcess(config);
            return true;
        }
    }
}
