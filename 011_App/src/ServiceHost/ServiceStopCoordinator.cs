/*
 * Coordinates shutdown of a Windows service process through named kernel objects. At startup the
 * service calls RegisterStopWait, which creates two access-restricted auto-reset events and
 * registers a one-shot thread-pool wait on the stop event. A client calls SignalServiceStop to set
 * the optional clear-profile event and then the stop event. When the stop event fires, the
 * callback takes a mutex that anyone can wait on, runs the supplied stop delegate, removes the
 * service recovery configuration, may delete the service's app-data directory, and kills its own
 * process. Clients know shutdown has finished when the mutex they wait on is abandoned at process
 * exit.
 */
using System.Threading;

namespace ServiceHost;

public static class ServiceStopCoordinator
{
    private static readonly string stopEventName;

    private static readonly string clearProfileEventName;

    private static readonly string serviceStoppingMutexName;

    private static readonly NLog.Logger logger;

    private static System.Threading.Mutex serviceStoppingMutex;

    static ServiceStopCoordinator()
    {
        // The Global\ prefix puts both events in the machine-wide namespace, so a client in
        // another session can open them.
        stopEventName = "Global\\" + DorlaTor.Core.Utils.GetDefaultServiceName() + "_Stop";
        clearProfileEventName = "Global\\" + DorlaTor.Core.Utils.GetDefaultServiceName() + "_ClearProfile";
        serviceStoppingMutexName = DorlaTor.Core.DorlaTorProcess.ServiceStoppingMutexName;
        logger = NLog.LogManager.GetCurrentClassLogger();
    }

    /// <summary>
    /// Acquire the service-stopping mutex for the rest of the process's life so UI clients can
    /// open-with-SYNCHRONIZE and WaitOne until the service finishes stopping.
    /// </summary>
    private static void AcquireServiceStoppingMutex()
    {
        try
        {
            // Because initiallyOwned is true, the calling thread owns the mutex only if this call
            // creates it.
            serviceStoppingMutex = new System.Threading.Mutex(true, serviceStoppingMutexName, out bool newlyCreated);
            System.Security.AccessControl.MutexSecurity mutexSecurity = new();
            // Everyone gets Synchronize and Modify, so UI processes without admin rights can open
            // the mutex and wait on it.
            mutexSecurity.AddAccessRule(new System.Security.AccessControl.MutexAccessRule(
                new System.Security.Principal.SecurityIdentifier(
                    System.Security.Principal.WellKnownSidType.WorldSid, null),
                System.Security.AccessControl.MutexRights.Synchronize | System.Security.AccessControl.MutexRights.Modify,
                System.Security.AccessControl.AccessControlType.Allow));
            serviceStoppingMutex.SetAccessControl(mutexSecurity);
            logger.Info($"Acquired {serviceStoppingMutexName}.");
        }
        catch (System.Exception e)
        {
            // The failure is only logged, so the stop sequence still continues.
            logger.Error(e, $"Failed to acquire {serviceStoppingMutexName}; UI clients will not be able to wait.");
        }
    }

    public static void SignalServiceStop(bool isMetroClient)
    {
        if (isMetroClient)
        {
            // The clear-profile event is set before the stop event, so it is already signaled when
            // the stop callback checks it with a short wait.
            SetNamedEvent(clearProfileEventName);
        }

        SetNamedEvent(stopEventName);
    }

    public static void RegisterStopWait(System.Action stopService)
    {
        // Create event objects with strict access control that only allows SYSTEM,
        // LOCAL SERVICE or Administrators to wait on and signal the shared events
        var stopServiceEvent = CreateRestrictedEvent(stopEventName);
        // This process must create both events. If either name already exists,
        // CreateRestrictedEvent throws and no wait is registered.
        var clearProfileEvent = CreateRestrictedEvent(clearProfileEventName);

        // With an infinite timeout and executeOnlyOnce set to true, the callback runs once, on a
        // thread-pool thread, when the stop event is set. Its timeout argument is never true.
        System.Threading.ThreadPool.RegisterWaitForSingleObject(
            stopServiceEvent,
            (state, timeout) =>
            {
                // Hold the mutex for the rest of the process's life (no Release) — UI clients
                // waiting on it resume only when the process exits, which is the signal
                // that the service has fully stopped.
                AcquireServiceStoppingMutex();

                try
                {
                    stopService();
                }
                finally
                {
                    // The call sits in finally so the recovery configuration is removed even when
                    // stopService throws. In that case the exception leaves the callback here, and
                    // the app-data check and Kill are skipped.
                    RemoveServiceRecoveryConfiguration();
                }

                // The 100 ms wait also consumes the auto-reset clear-profile event. If no client
                // set it, the app data is kept.
                if (clearProfileEvent.WaitOne(100))
                {
                    DeleteServiceAppData();
                }

                logger.Info("Service stopped, exiting...");
                // Kill ends the process without releasing the mutex, so the OS marks it abandoned
                // and the waiting clients wake.
                System.Diagnostics.Process.GetCurrentProcess().Kill();
            },
            null,
            System.Threading.Timeout.Infinite,
            true);
    }

    public static void DeleteServiceAppData()
    {
        try
        {
            var appDataDir = DorlaTor.Core.DorlaTorProcess.GetSvcAppDataDirectory();
            // A missing directory is skipped. Any delete error, including one after a partial
            // delete, is swallowed.
            if (System.IO.Directory.Exists(appDataDir))
            {
                System.IO.Directory.Delete(appDataDir, true);
            }
        }
        catch (System.Exception)
        {
        }
    }

    private static void RemoveServiceRecoveryConfiguration()
    {
        try
        {
            logger.Info("Trying to remove service recovery configuration...");
            bool removeServiceRecoveryConfigurationResult =
                DorlaTor.Core.Misc.ServiceHelper.RemoveServiceRecoveryConfiguration(
                    DorlaTor.Core.Utils.GetDefaultServiceName(), 86400u);
            logger.Info($"RemoveServiceRecoveryConfiguration -> {removeServiceRecoveryConfigurationResult}");
        }
        catch (System.Exception e)
        {
            logger.Error(e, "RemoveServiceRecoveryConfiguration failed");
        }
    }

    private static void SetNamedEvent(string name)
    {
        try
        {
            using System.Threading.EventWaitHandle eventWaitHandle = System.Threading.EventWaitHandle.OpenExisting(name);
            eventWaitHandle.Set();
        }
        catch (System.Exception e)
        {
            // A missing event (no service has registered it) or an I/O failure is ignored.
            // Anything else propagates to the caller, such as denied access for a caller outside
            // the three allowed groups.
            if (e is not System.Threading.WaitHandleCannotBeOpenedException &&
                e is not System.IO.IOException)
            {
                throw;
            }
        }
    }

    private static System.Threading.EventWaitHandle CreateRestrictedEvent(string name)
    {
        // The event starts non-signaled. Because it is auto-reset, each Set releases one wait and
        // then clears.
        var eventObj = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, name, out bool createdNew);
        // Access rules are only applied when this call creates the event. An event with this
        // name that already exists was made by another process, so it is not used.
        if (!createdNew)
        {
            eventObj.Dispose();
            throw new System.InvalidOperationException($"Event {name} already exists.");
        }

        if (createdNew)
        {
            var adminAccessRule = CreateEventAccessRule(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid);
            var serviceAccessRule = CreateEventAccessRule(System.Security.Principal.WellKnownSidType.LocalServiceSid);
            var systemAccessRule = CreateEventAccessRule(System.Security.Principal.WellKnownSidType.LocalSystemSid);

            System.Security.AccessControl.EventWaitHandleSecurity eventSecurity = new();
            eventSecurity.AddAccessRule(adminAccessRule);
            eventSecurity.AddAccessRule(serviceAccessRule);
            eventSecurity.AddAccessRule(systemAccessRule);
            eventObj.SetAccessControl(eventSecurity);
        }

        return eventObj;
    }

    /// <summary>
    /// Modify lets the holder set or reset the event, and Synchronize lets it wait on the event.
    /// </summary>
    internal static System.Security.AccessControl.EventWaitHandleAccessRule CreateEventAccessRule(
        System.Security.Principal.WellKnownSidType wellKnownSid)
        => new(
            new System.Security.Principal.SecurityIdentifier(wellKnownSid, null),
            System.Security.AccessControl.EventWaitHandleRights.Modify |
            System.Security.AccessControl.EventWaitHandleRights.Synchronize,
            System.Security.AccessControl.AccessControlType.Allow);
}
