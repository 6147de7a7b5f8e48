/*
 * Coordinates stopping the service through named, machine-wide Windows events. SignalShutdown sets
 * the optional clear-profile event and then the stop event. RegisterStopHandler creates both
 * events and waits on the stop event in the thread pool. When the stop event fires, the handler
 * removes the service recovery configuration and runs the supplied stop action. It then deletes
 * the service app-data directory if the clear-profile event is also set, and kills the process.
 * The clear-profile event is set first so it is already signalled when the handler checks it.
 */
using System;
using System.IO;
using System.Threading;
using NLog;
using DorlaTor.Core;
using System.Security.AccessControl;
using System.Security.Principal;
using DorlaTor.Core.Misc;

namespace ServiceShutdown
{
    public static class ShutdownSignalHelper
    {
        /// <summary>
        /// The Global\ prefix puts the event in the machine-wide namespace, so processes in other
        /// sessions can open it by the same name.
        /// </summary>
        private static readonly string ForceStopServiceEventName =
            @"Global\" + Utils.GetDefaultServiceName() + @"_Stop";

        private static readonly string ClearProfileEventName =
            @"Global\" + Utils.GetDefaultServiceName() + @"_ClearProfile";

        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        public static void SignalShutdown(bool signalClearProfileEvent)
        {
            if (signalClearProfileEvent)
            {
                SignalEvent(ClearProfileEventName);
            }

            SignalEvent(ForceStopServiceEventName);
        }

        public static void RegisterStopHandler(Action stopService)
        {
            // Both events must exist before SignalShutdown can reach them, because SignalEvent
            // silently ignores events that cannot be opened.
            var forceEvent = CreateWinEventWaitHandle(ForceStopServiceEventName);
            var clearProfileEvent = CreateWinEventWaitHandle(ClearProfileEventName);

            // A timeout of -1 waits indefinitely, and executeOnlyOnce true means the callback runs
            // a single time.
            ThreadPool.RegisterWaitForSingleObject(forceEvent, (state, timeout) =>
            {
                try
                {
                    // A failure to remove the recovery configuration is logged, and the stop still
                    // proceeds.
                    Logger.Info("Trying to remove service recovery configuration...");
                    var removeConfigResult = ServiceHelper.RemoveServiceRecoveryConfiguration(Utils.GetDefaultServiceName(), 86400);
                    Logger.Info($"RemoveServiceRecoveryConfiguration -> {removeConfigResult}");
                }
                catch (Exception e)
                {
                    Logger.Error(e, $"RemoveServiceReconveryConfiguration failed");
                }

                stopService();

                // The events are auto-reset, so this wait consumes the clear-profile signal. The
                // 100 ms limit keeps a plain stop from blocking.
                if (clearProfileEvent.WaitOne(100))
                {
                    DeleteServiceAppData();
                }
                Logger.Info("Service stopped, exiting...");

                // Ends the process right after the stop action, so nothing else in the process
                // runs afterwards.
                System.Diagnostics.Process.GetCurrentProcess().Kill();
            }, null, -1, true);
        }

        /// <summary>
        /// Deletes the directory recursively and ignores every error, including files that are in
        /// use.
        /// </summary>
        public static void DeleteServiceAppData()
        {
            try
            {
                string path = DorlaTorProcess.GetSvcAppDataDirectory();
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }

        private static void SignalEvent(string eventName)
        {
            EventWaitHandle eventSignal = null;
            try
            {
                eventSignal = EventWaitHandle.OpenExisting(eventName);
                eventSignal.Set();
            }
            catch (Exception e)
            {
                // A missing event, for example when the service is not running, and IO errors are
                // swallowed; other exceptions are rethrown, and the handle is disposed in finally
                // either way.
                if (!(e is WaitHandleCannotBeOpenedException || e is IOException))
                    throw;
            }
            finally
            {
                eventSignal?.Dispose();
            }
        }

        private static EventWaitHandle CreateWinEventWaitHandle(string eventName)
        {
            // Auto-reset and initially unset. If the event already existed, its existing access
            // rules are kept unchanged.
            var forceEvent = new EventWaitHandle(false, EventResetMode.AutoReset, eventName, out var createdNew);
            if (createdNew)
            {
                var builtinAdmins = CreateAccessRule(WellKnownSidType.BuiltinAdministratorsSid);
                var serviceAccount = CreateAccessRule(WellKnownSidType.LocalServiceSid);
                var systemAccount = CreateAccessRule(WellKnownSidType.LocalSystemSid);

                var eventSecurity = new EventWaitHandleSecurity();
                eventSecurity.AddAccessRule(builtinAdmins);
                eventSecurity.AddAccessRule(serviceAccount);
                eventSecurity.AddAccessRule(systemAccount);

                // Grants access to administrators, the local service account and the local system
                // account.
                forceEvent.SetAccessControl(eventSecurity);
            }

            return forceEvent;
        }

        internal static EventWaitHandleAccessRule CreateAccessRule(WellKnownSidType sidType)
        {
            // Synchronize lets a holder wait on the event, and Modify lets it call Set.
            return new EventWaitHandleAccessRule(new SecurityIdentifier(sidType, null),
                EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify, AccessControlType.Allow);
        }
    }
}
