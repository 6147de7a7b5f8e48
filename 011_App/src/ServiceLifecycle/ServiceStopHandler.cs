/*
 * Coordinates stopping the service across processes through two named auto-reset kernel events in
 * the Global namespace. The service calls RegisterStopWait to create both events and to have a
 * thread-pool wait run its stop callback once the stop event is set. Another process calls
 * SignalStop, which sets the clear-profile event first when asked and then the stop event. The
 * callback removes the service recovery configuration and runs the stop action. It then deletes
 * the service app-data folder if the clear-profile event is set, and kills its own process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Misc;

namespace ServiceLifecycle
{
	public static class ServiceStopHandler
	{
		private static readonly string stopEventName;

		private static readonly string clearProfileEventName;

		private static readonly Logger logger;

		public static void SignalStop(bool clearProfile)
		{
			if (clearProfile)
			{
				// Set before the stop event, so the callback woken by the stop event already finds
				// it signaled within its 100 ms wait.
				ServiceStopHandler.SetEvent(ServiceStopHandler.clearProfileEventName);
			}
			ServiceStopHandler.SetEvent(ServiceStopHandler.stopEventName);
		}

		public static void RegisterStopWait(Action stopService)
		{
			ServiceStopHandler.StopCallbackState callbackState = new ServiceStopHandler.StopCallbackState();
			callbackState.stopService = stopService;
			EventWaitHandle stopServiceEvent = ServiceStopHandler.CreateEvent(ServiceStopHandler.stopEventName);
			callbackState.clearProfileEvent = ServiceStopHandler.CreateEvent(ServiceStopHandler.clearProfileEventName);
			// An infinite timeout with executeOnlyOnce means the callback runs a single time, when
			// the stop event is set.
			ThreadPool.RegisterWaitForSingleObject(stopServiceEvent, callbackState.OnWaitCompleted, null, -1, true);
		}

		public static void DeleteServiceAppData()
		{
			try
			{
				string svcAppDataDirectory = DorlaTorProcess.GetSvcAppDataDirectory();
				if (Directory.Exists(svcAppDataDirectory))
				{
					// Recursive delete; any failure is swallowed, so the stop sequence still goes
					// on to kill the process.
					Directory.Delete(svcAppDataDirectory, true);
				}
			}
			catch (Exception)
			{
			}
		}

		private static void SetEvent(string name)
		{
			EventWaitHandle eventWaitHandle = null;
			try
			{
				eventWaitHandle = EventWaitHandle.OpenExisting(name);
				eventWaitHandle.Set();
			}
			catch (Exception ex)
			{
				// A missing event, as when the service is not running, or an IO error is ignored;
				// any other exception is rethrown.
				if (!(ex is WaitHandleCannotBeOpenedException) && !(ex is IOException))
				{
					throw;
				}
			}
			finally
			{
				IDisposable disposable = eventWaitHandle;
				if (disposable != null)
				{
					disposable.Dispose();
				}
			}
		}

		private static EventWaitHandle CreateEvent(string name)
		{
			bool createdNew;
			EventWaitHandle eventWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, name, out createdNew);
			// The access rules are applied only when this call created the event; an event that
			// already exists keeps its current rules.
			if (createdNew)
			{
				EventWaitHandleAccessRule administratorsRule = ServiceStopHandler.CreateAccessRule(WellKnownSidType.BuiltinAdministratorsSid);
				EventWaitHandleAccessRule localServiceRule = ServiceStopHandler.CreateAccessRule(WellKnownSidType.LocalServiceSid);
				EventWaitHandleAccessRule localSystemRule = ServiceStopHandler.CreateAccessRule(WellKnownSidType.LocalSystemSid);
				EventWaitHandleSecurity eventWaitHandleSecurity = new EventWaitHandleSecurity();
				eventWaitHandleSecurity.AddAccessRule(administratorsRule);
				eventWaitHandleSecurity.AddAccessRule(localServiceRule);
				eventWaitHandleSecurity.AddAccessRule(localSystemRule);
				eventWaitHandle.SetAccessControl(eventWaitHandleSecurity);
			}
			return eventWaitHandle;
		}

		static ServiceStopHandler()
		{
			ServiceStopHandler.stopEventName = "Global\\" + Utils.GetDefaultServiceName() + "_Stop";
			ServiceStopHandler.clearProfileEventName = "Global\\" + Utils.GetDefaultServiceName() + "_ClearProfile";
			ServiceStopHandler.logger = LogManager.GetCurrentClassLogger();
		}

		internal static EventWaitHandleAccessRule CreateAccessRule(WellKnownSidType sidType)
		{
			// Synchronize lets a holder wait on the event and Modify lets it set the event.
			return new EventWaitHandleAccessRule(new SecurityIdentifier(sidType, null), EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify, AccessControlType.Allow);
		}

		private sealed class StopCallbackState
		{
			public Action stopService;

			public EventWaitHandle clearProfileEvent;

			internal void OnWaitCompleted(object state, bool timeout)
			{
				try
				{
					ServiceStopHandler.logger.Info("Trying to remove service recovery configuration...");
					bool isRemoved = ServiceHelper.RemoveServiceRecoveryConfiguration(Utils.GetDefaultServiceName(), 86400u);
					ServiceStopHandler.logger.Info(string.Format("RemoveServiceRecoveryConfiguration -> {0}", isRemoved));
				}
				catch (Exception exc)
				{
					// The failure is only logged, so stopping continues.
					ServiceStopHandler.logger.Error(exc, "RemoveServiceReconveryConfiguration failed");
				}
				this.stopService();
				// Waiting on the auto-reset event also clears it once the wait succeeds.
				if (this.clearProfileEvent.WaitOne(100))
				{
					ServiceStopHandler.DeleteServiceAppData();
				}
				ServiceStopHandler.logger.Info("Service stopped, exiting...");
				// Kill ends the process at once, with no further cleanup.
				Process.GetCurrentProcess().Kill();
			}
		}
	}
}
