using System;
using System.Collections.Generic;
using System.Net;
using ComBridge.Handlers;
using DorlaTor.Agent.Analytics;
using DorlaTor.Core.Ipc.Model;
using ModuleContracts;
using NetworkRouting;

namespace Firefly
{
    /// <summary>
    /// Construction of the Firefly security engine (FireflyModule.cs holds the rest): the native SWG
    /// module goes behind SwgModuleWrapper, whose pre-start and pre-stop callbacks register and
    /// unregister the event callbacks; UI events reach the user through the manager handle.
    /// </summary>
    internal partial class FireflyService
    {
        public FireflyService(IComCallback swgModule, YarkonEventReporter eventReporter, string logLevel,
            NetworkRouteCache ipRouteManager, Action<UserNotification> userNotification)
            : base(new SwgModuleWrapper(swgModule), eventReporter, "Firefly")
        {
            this.logLevel = logLevel;
            this.ipRouteManager = ipRouteManager;
            routedAddresses = new List<IPAddress>();
            managerHandle = new ManagerHandle(userNotification);
            securityEngine.SetPreStartCallback(RegisterCallbacks);
            securityEngine.SetPreStopCallback(UnregisterCallbacks);
        }
    }
}
