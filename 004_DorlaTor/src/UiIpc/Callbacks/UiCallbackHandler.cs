/*
 * Receives service-to-UI callbacks over a pipe-based IPC connection and turns them into updates of
 * the WPF app state, view models and navigation. The constructor builds one IPC client, a call
 * invoker over it, and service proxies made from that invoker. It then hooks power events and
 * starts connecting. On connect or reconnect the handler registers itself as the callback target
 * on the hub and reruns session and reporting setup. On disconnect it runs the same sign-out steps
 * the service can trigger. The SDP recovery handlers share a cancellation source, so a new
 * recovery cancels a pending clear of the restoring flag.
 */
using NLog;
using DorlaTor;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Misc;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.Native.Power;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Sdp.Models;
using DorlaTor.Core.Snowplow;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.NavigationExtensions;
using DorlaTor.ViewModel;
using DorlaTor.Views;
using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Application = System.Windows.Application;

namespace UiIpc.Callbacks;

internal class UiCallbackHandler : ISvcToUiCallbacks
{
	private static readonly Logger Log;

	/// <summary>
	/// Count 1 makes this a mutex between the async void reconnect and disconnect handlers. Without
	/// it, a reconnect could initialise while a disconnect's sign-out is still awaiting.
	/// </summary>
	private readonly SemaphoreSlim _connectionLock;

	private IpcClient _ipcClient;

	private ClientCallInvoker _callInvoker;

	/// <summary>
	/// Created lazily by ConnectToHub and kept across reconnects; null until creation succeeds.
	/// </summary>
	private ISvcToUiHub _hub;

	private Task _recoveryTask;

	/// <summary>
	/// Replaced by each OnSdpChannelRecoveryEnded and cancelled by OnSdpChannelRecoveryBegan.
	/// </summary>
	private CancellationTokenSource _recoveryCts;

	/// <summary>
	/// Token of the latest recovery source, read by the delayed task in OnSdpChannelRecoveryEnded.
	/// </summary>
	private CancellationToken _recoveryToken;

	/// <summary>
	/// Guards the cancel in OnSdpChannelRecoveryBegan.
	/// </summary>
	private object _recoveryLock;

	private readonly AppState _appState;

	public AppState GetAppState()
	{
		return _appState;
	}

	private readonly ImageCache _imageCache;

	public ImageCache ImagesCache => _imageCache;

	private readonly SessionManager _sessionManager;

	public SessionManager GetSessionManager()
	{
		return _sessionManager;
	}

	private readonly LogsCleaner _logsCleaner;

	public LogsCleaner GetLogsCleaner()
	{
		return _logsCleaner;
	}

	private readonly IServiceConfigSvc _serviceConfigSvc;

	private readonly IVpnSvc _vpnSvc;

	private readonly SvcClientFactory _clientFactory;

	public IIpcClient GetIpcClient()
	{
		return _ipcClient;
	}

	public IClientCallInvoker GetCallInvoker()
	{
		return _callInvoker;
	}

	public IServiceConfigSvc GetServiceConfigClient()
	{
		return _serviceConfigSvc;
	}

	public IVpnSvc GetVpnService()
	{
		return _vpnSvc;
	}

	public SvcClientFactory GetClientFactory()
	{
		return _clientFactory;
	}

	public UiCallbackHandler()
	{
		_connectionLock = new SemaphoreSlim(1);
		_recoveryLock = new object();
		_ipcClient = new IpcClient(DorlaTorProcess.MainPipeName, true);
		// Handlers are attached before ConnectAsync below so the first connection event cannot be
		// missed.
		GetIpcClient().OnConnected += OnIpcConnected;
		GetIpcClient().OnDisconnected += OnIpcDisconnected;
		GetIpcClient().OnReconnected += OnIpcReconnected;
		// The invoker, factory, session manager and both proxies all share this one IPC client, so
		// every call goes through the same connection.
		_callInvoker = new ClientCallInvoker(_ipcClient);
		_clientFactory = new SvcClientFactory(_callInvoker);
		_sessionManager = new SessionManager(_callInvoker);
		_serviceConfigSvc = GetClientFactory().Create<IServiceConfigSvc>();
		_vpnSvc = GetClientFactory().Create<IVpnSvc>();
		// Delegate.Combine appends this handler to the static delegate, keeping any handlers
		// already there.
		PowerNotifications.OnPowerEvent = (PowerNotifications.PowerEventHandler)Delegate.Combine(PowerNotifications.OnPowerEvent, new PowerNotifications.PowerEventHandler(OnPowerNotification));
		PowerNotifications.Subscribe();
		// The returned task is not awaited, so construction goes on while connecting;
		// connection-dependent setup runs in OnIpcConnected.
		GetIpcClient().ConnectAsync();
		_appState = new AppState();
		_imageCache = new ImageCache();
		// The pattern covers both app and service log files, separated by '|'.
		_logsCleaner = new LogsCleaner("app_*.log|service_*.log");
		GetLogsCleaner().Start();
	}

	/// <summary>
	/// The IPC call is moved to the thread pool so the power callback returns at once. Suspend maps
	/// to NotifyModernStandByStarted and both resume types to NotifyDisplayStatusChange; other
	/// types are only logged.
	/// </summary>
	private void OnPowerNotification(PowerBroadcastType type, nint setting)
	{
		Log.Info($"Power notification received: type={type}, setting={setting}");
		Task.Run(async delegate
		{
			switch (type)
			{
			case PowerBroadcastType.PBT_APMSUSPEND:
				await _callInvoker.ExecuteCallAsync(typeof(IPowerNotifications), "NotifyModernStandByStarted");
				break;
			case PowerBroadcastType.PBT_APMRESUMESUSPEND:
			case PowerBroadcastType.PBT_APMRESUMEAUTOMATIC:
				await _callInvoker.ExecuteCallAsync(typeof(IPowerNotifications), "NotifyDisplayStatusChange", 1u);
				break;
			}
		});
	}

	/// <summary>
	/// Reruns the first-connect setup, but under the semaphore, so it waits for any running
	/// disconnect sign-out to finish.
	/// </summary>
	private async void OnIpcReconnected(object sender, EventArgs e)
	{
		await _connectionLock.WaitAsync();
		try
		{
			InitializeAfterConnect();
		}
		finally
		{
			_connectionLock.Release();
		}
	}

	/// <summary>
	/// Treats losing the service like a sign-out: sign-out start, then sign-out with no
	/// notification, then auto-login on the login page view model if one exists.
	/// </summary>
	private async void OnIpcDisconnected(object sender, EventArgs e)
	{
		await _connectionLock.WaitAsync();
		try
		{
			await SignOutStartAsync();
			await SignOutAsync(null);
			WpfApplication.GetInstance().GetApp().GetLoginPageVm()?.OnAutoLogin();
		}
		finally
		{
			_connectionLock.Release();
		}
	}

	/// <summary>
	/// ConnectedSignal is set after setup; SignOutStartAsync resets it and SignOutAsync sets it
	/// again.
	/// </summary>
	private void OnIpcConnected(object sender, EventArgs e)
	{
		lock (this)
		{
			InitializeAfterConnect();
			WpfApplication.GetInstance().GetApp().ConnectedSignal
				.Set();
		}
	}

	private void InitializeAfterConnect()
	{
		ConnectToHub();
		GetSessionManager().QCpJ3rVbqt();
		WpfApplication.GetInstance().GetApp().N2oGeEF5KP();
		SnowplowReporter.StartReporting();
	}

	/// <summary>
	/// The hub proxy is created once. Unsubscribe before Subscribe keeps this handler from being
	/// registered twice for ISvcToUiCallbacks. SetCallback runs on every connect so the service
	/// learns of this UI again after a reconnect. Failures are only logged. A later connect then
	/// creates the proxy again if creation failed, or retries SetCallback if the proxy exists.
	/// </summary>
	private void ConnectToHub()
	{
		try
		{
			if (_hub == null)
			{
				Log.Info("Connecting to ISvcToUiHub.");
				_hub = new SvcClientFactory(_callInvoker).Create<ISvcToUiHub>();
				_callInvoker.Unsubscribe(typeof(ISvcToUiCallbacks), this);
				_callInvoker.Subscribe(typeof(ISvcToUiCallbacks), this);
			}
			_hub.SetCallback();
		}
		catch (Exception ex)
		{
			Log.Info("ISvcToUiHub: hub connection failed", ex);
		}
	}

	/// <summary>
	/// The hub is told of the exit before the IPC client and invoker are disposed, because that
	/// notice travels over them.
	/// </summary>
	public void Shutdown()
	{
		GetLogsCleaner().Stop();
		_hub?.OnUiExit();
		_ipcClient.Dispose();
		_callInvoker.Dispose();
		PowerNotifications.Unsubscribe();
	}

	[Obsolete("handle in the service")]
	public void OnSecurityCheckCompleted(OnSecurityCheckCompletedArgs args)
	{
		args.Deconstruct(out bool succeeded, out LogoutNotification _);
		WpfApplication.GetInstance().GetApp().DpcCheckPerformedForUser = true;
		WpfApplication.GetInstance().GetApp().DpcCheckSucceeded = succeeded;
		MainPageVm mainPageVm = WpfApplication.GetInstance().GetApp().MainPageVm;
		mainPageVm?.UpdateDpc();
		// On failure the quick access window is closed and the main page view model dropped, so
		// later callbacks that use ?. skip it.
		if (!succeeded)
		{
			mainPageVm?.CloseQuickAccessWindow();
			WpfApplication.GetInstance().GetApp().MainPageVm = null;
		}
	}

	public void OnSignOutStart()
	{
		SignOutStartAsync();
	}

	/// <summary>
	/// Runs ReadinessHelper.oAhhNxCXLG, tells the main page sign-out started, and applies policy
	/// only if that page was in quick access mode. IsQuickAccess is read before OnSignOutStart
	/// runs. It then resets ConnectedSignal so waiters block until SignOutAsync sets it, and
	/// navigates to login with sign-out progress shown.
	/// </summary>
	public async Task SignOutStartAsync()
	{
		ReadinessHelper.oAhhNxCXLG();
		bool flag = false;
		MainPageVm mainPageVm = WpfApplication.GetInstance().GetApp().MainPageVm;
		if (mainPageVm != null)
		{
			flag = mainPageVm.IsQuickAccess;
			mainPageVm.OnSignOutStart();
		}
		if (flag)
		{
			await ApplyPolicyAsync();
		}
		WpfApplication.GetInstance().GetApp().ConnectedSignal
			.Reset();
		await NavigateToLoginAsync();
	}

	public void OnSignOut(LogoutNotification notification)
	{
		SignOutAsync(notification);
	}

	/// <summary>
	/// Contains no await, so it runs synchronously and returns an already completed task.
	/// </summary>
	internal static async Task NavigateToLoginAsync()
	{
		NavigationServiceExtensions.NavigateTo<LoginPage>(WpfApplication.GetInstance().GetNavigationService(), new WorkspaceSelectionPageParams
		{
			ShowSignoutProgress = true
		});
	}

	/// <summary>
	/// Also completes synchronously; passes true to ServiceSecurityHelper.mF7R92UVVq.
	/// </summary>
	internal static async Task ApplyPolicyAsync()
	{
		ServiceSecurityHelper.mF7R92UVVq(true);
	}

	/// <summary>
	/// Signed-in state is torn down in this order: main page sign-out, the view model and cached
	/// app config cleared, the session manager's XbuJnH5Arr(false), ConnectedSignal set, then
	/// navigation. Exceptions are logged and swallowed, so callers such as OnIpcDisconnected carry
	/// on.
	/// </summary>
	public async Task SignOutAsync(LogoutNotification notification)
	{
		try
		{
			MainPageVm mainPageVm = WpfApplication.GetInstance().GetApp().MainPageVm;
			if (mainPageVm != null)
			{
				await mainPageVm.OnSignOut();
			}
			WpfApplication.GetInstance().GetApp().MainPageVm = null;
			WebApi.AppConfig = null;
			GetSessionManager().XbuJnH5Arr(false);
			WpfApplication.GetInstance().GetApp().ConnectedSignal
				.Set();
			Log.Info("SignOut completed, LoginAllowed event set");
			await NavigateOnSignOutAsync();
		}
		catch (Exception exception)
		{
			Log.Error(exception, "Unexpected exception in OnSignout.");
		}

		// An already shown login page gets the notification directly. Otherwise it is navigated
		// to, with auto-login off and the notification as parameters; a null notification, as on
		// disconnect, passes null parameters.
		async Task NavigateOnSignOutAsync()
		{
			if (WpfApplication.GetInstance().GetNavigationService().Content is LoginPage loginPage)
			{
				((LoginPageVm)loginPage.DataContext).OnSignOut(notification);
			}
			else
			{
				NavigationServiceExtensions.NavigateTo<LoginPage>(WpfApplication.GetInstance().GetNavigationService(), (notification == null) ? null : new WorkspaceSelectionPageParams
				{
					Notification = notification,
					PerformAutoLogin = false
				});
			}
		}
	}

	/// <summary>
	/// The preshared key and upgrade check apply only when a main page view model exists; the
	/// config is stored in WebApi either way.
	/// </summary>
	public void OnAppConfigReceived(SdpAppConfig appConfig)
	{
		Log.Trace("OnAppConfigReceived(..)");
		WebApi.AppConfig = appConfig;
		if (WpfApplication.GetInstance().GetApp().MainPageVm != null)
		{
			WpfApplication.GetInstance().GetApp().MainPageVm.PreSharedKey = appConfig.TrueAlwaysOnConfirmationPresharedKey;
		}
		WpfApplication.GetInstance().GetApp().MainPageVm?.CheckIfUpgradeRequiredAndShowNotification(appConfig);
	}

	public void OnCanChangeNetworksChanged(bool canChangeNetworks)
	{
		WpfApplication.GetInstance().GetApp()?.MainPageVm?.SetCanChangeNetworks(canChangeNetworks);
	}

	public void OnSdpServiceConnectionUpdate(OnSdpServiceConnectionUpdateArgs args)
	{
		args.Deconstruct(out ServiceConnectionState sdpServiceConnectionState, out bool priorState, out bool serviceError);
		// Gateway name falls back to an empty string when there is no region. The updates are
		// posted to the UI dispatcher without waiting.
		if (sdpServiceConnectionState.State == ServiceConnectionState.Codes.Open)
		{
			Application.Current.Dispatcher.BeginInvoke((Action)delegate
			{
				if (WpfApplication.GetInstance().GetApp() != null)
				{
					WpfApplication.GetInstance().GetApp().GatewayLocation = sdpServiceConnectionState.ServiceConnection.GatewayRegion?.Name ?? "";
					WpfApplication.GetInstance().GetApp().GatewayIp = sdpServiceConnectionState.ServiceConnection.GatewayPublicIp;
					MainPageVm mainPageVm2 = WpfApplication.GetInstance().GetApp()?.MainPageVm;
					if (mainPageVm2 != null)
					{
						mainPageVm2.SdpClosedByAirplaneMode = false;
						mainPageVm2.IsInternetAccessibleInternal = true;
						mainPageVm2.UpdateGateway();
					}
				}
			});
		}
		// `&` binds tighter than `&&`, so this needs Closed with a prior open state and no reboot
		// close. An OutOfControl close then suppresses the error only with serviceError. Example:
		// Closed, prior true, OutOfControl, serviceError true gives no error; with serviceError
		// false the error is shown.
		if (sdpServiceConnectionState.State == ServiceConnectionState.Codes.Closed & priorState && sdpServiceConnectionState.CloseReason != ServiceConnectionState.CloseReasons.NeedsReboot && (sdpServiceConnectionState.CloseReason != ServiceConnectionState.CloseReasons.OutOfControl || !serviceError))
		{
			WpfApplication.GetInstance().GetApp().MainPageVm?.ShowUnexpectedlyClosedError();
		}
	}

	public void OnSdpServiceConnectionError()
	{
		WpfApplication.GetInstance().GetApp()?.MainPageVm?.SetProtocolError();
	}

	public void OnSecurityCheckStatusChanged(SecurityCheckStatus newStatus)
	{
		WpfApplication.GetInstance().GetApp().DpcCheckPerformedForUser = true;
		// Pending sets the result back to null (unknown); other statuses leave DpcCheckSucceeded
		// unchanged.
		if (newStatus == SecurityCheckStatus.PendingForUser)
		{
			WpfApplication.GetInstance().GetApp().DpcCheckSucceeded = null;
		}
		WpfApplication.GetInstance().GetApp().MainPageVm?.UpdateDpc();
	}

	public void OnSwgEnabledChanged(bool isEnabled)
	{
		WpfApplication.GetInstance().GetApp().dLQGuakAeq(isEnabled);
		WpfApplication.GetInstance().GetApp().MainPageVm?.Update_SWG();
	}

	public void OnChannelUpdate(OnChannelUpdateArgs args)
	{
		UserState state = default(UserState);
		string userId = default(string);
		args.Deconstruct(out state, out userId);
		if (WpfApplication.GetInstance().GetApp() != null)
		{
			WpfApplication.GetInstance().GetApp().jCJGjuHQXn(state);
			WpfApplication.GetInstance().GetApp().PEjG8gao6V(userId);
		}
	}

	/// <summary>
	/// As an async void method, its own try/catch is the only place errors are handled.
	/// </summary>
	public async void OnNetworkConnectivityChanged(ConnectivityState connectivityState)
	{
		try
		{
			MainPageVm mainPageVm = WpfApplication.GetInstance().GetApp()?.MainPageVm;
			if (mainPageVm == null)
			{
				return;
			}
			// Recovery path: the UI shows no internet, and the new state had access without a
			// quick Wi-Fi drop.
			if (!mainPageVm.IsInternetAccessibleInternal && connectivityState.HadInternetAccess() && !connectivityState.QuickWifiDropHappened)
			{
				IObservable<bool> source = mainPageVm.ConnectionStateChanges.Any((ConnectionStates state) => state == ConnectionStates.Connecting);
				// Yields true on the first Connecting state, false if the stream ends without one
				// or 10 seconds pass. The result is only logged; the UI is switched back either
				// way.
				bool flag = await Observable.Timeout(source, TimeSpan.FromSeconds(10.0), Observable.Return(false));
				Log.Trace($"OnNetworkConnectivityChanged: Switching the UI back to normal. connecting={flag}");
				mainPageVm.IsInternetAccessibleInternal = true;
				mainPageVm.SdpClosedByAirplaneMode = connectivityState.WasAirplaneModeOn;
			}
			else if (mainPageVm.IsInternetAccessibleInternal && (connectivityState.ConnectivityLevel == ConnectivityLevel.NoInternet || connectivityState.WasAirplaneModeOn))
			{
				mainPageVm.IsInternetAccessibleInternal = false;
			}
			// Updated on every call with a main page, whichever branch ran.
			mainPageVm.IsAirplaneModeEnabled = connectivityState.WasAirplaneModeOn;
		}
		catch (Exception exception)
		{
			Log.Error(exception, "Unexpected exception in OnNetworkConnectivityChanged");
		}
	}

	/// <summary>
	/// Cancelling the pending delayed clear keeps an earlier recovery's timer from resetting the
	/// restoring flag set here.
	/// </summary>
	public void OnSdpChannelRecoveryBegan()
	{
		lock (_recoveryLock)
		{
			_recoveryCts?.Cancel();
		}
		MainPageVm mainPageVm = WpfApplication.GetInstance().GetApp()?.MainPageVm;
		if (mainPageVm != null)
		{
			mainPageVm.IsSdpRestoring = true;
		}
	}

	/// <summary>
	/// Clears IsSdpRestoring only after a full second with no new recovery. Example: an end at 0 s
	/// and a begin at 0.5 s cancels the delay, so the flag stays true. The catch covers only
	/// starting the task; a cancelled delay ends the task itself as cancelled.
	/// </summary>
	public void OnSdpChannelRecoveryEnded()
	{
		_recoveryCts = new CancellationTokenSource();
		_recoveryToken = _recoveryCts.Token;
		try
		{
			_recoveryTask = Task.Run(async delegate
			{
				await Task.Delay(1000, _recoveryToken);
				if (!_recoveryToken.IsCancellationRequested)
				{
					MainPageVm mainPageVm = WpfApplication.GetInstance().GetApp()?.MainPageVm;
					if (mainPageVm != null)
					{
						mainPageVm.IsSdpRestoring = false;
					}
				}
			}, _recoveryToken);
		}
		catch (Exception)
		{
			Log.Error("Unexpected exception on OnSdpChannelRecoveryEnded task");
		}
	}

	public void OnNotificationToUser(UserNotification notification)
	{
		if (WpfApplication.GetInstance().GetApp() != null)
		{
			MainPageVm mainPageVm = WpfApplication.GetInstance().GetApp().MainPageVm;
			if (mainPageVm != null)
			{
				mainPageVm.ShowUserNotification(notification);
				return;
			}
			// With no main page yet, notifications are queued under a lock on the list; nothing
			// happens when the app is null.
			lock (WpfApplication.GetInstance().GetApp().UserNotifications)
			{
				WpfApplication.GetInstance().GetApp().UserNotifications
					.Add(notification);
			}
		}
	}

	public void OnTrustedNetworkConnectionChanged(bool connected)
	{
		if (WpfApplication.GetInstance().GetApp() != null)
		{
			WpfApplication.GetInstance().GetApp().eaYaFg9apF(connected);
			if (WpfApplication.GetInstance().GetApp().GetLoginPageVm() != null)
			{
				WpfApplication.GetInstance().GetApp().GetLoginPageVm()
					.TrustedNetworkEnabledAndConnected = connected;
			}
			if (WpfApplication.GetInstance().GetApp().MainPageVm != null)
			{
				WpfApplication.GetInstance().GetApp().MainPageVm.TrustedNetworkEnabledAndConnected = connected;
			}
		}
	}

	public void RestartWindowsService(bool stopFirst = false)
	{
		string serviceName = DorlaTorProcess.ProductName + ".service";
		// Waits up to 10000 ms for the service to stop. The service name is the product name plus
		// ".service".
		bool num = ServiceHelper.WaitServiceStopped(serviceName, 10000);
		Log.Info($"Finished waiting for service to stop: result = {num}");
		// Only with stopFirst does a service that is still running stop the start; otherwise a
		// start is attempted regardless. Results are only logged.
		if (!num && stopFirst)
		{
			Log.Warn("Can`t proceed with service start because the service is not in stopped state");
			return;
		}
		bool num2 = ServiceHelper.StartServiceByName(serviceName);
		Log.Info($"Service start result: {num2}");
	}

	/// <summary>
	/// When disconnected, the service executable is launched with "start"; when connected, the
	/// service monitor is asked over IPC to restart the agent, and failures are logged.
	/// </summary>
	public async void RestartAgent()
	{
		if (!GetIpcClient().IsConnected)
		{
			ProcessExecutionDetails processExecutionDetails = default(ProcessExecutionDetails);
			DorlaTorProcess.ServiceExePath.TryExecute(new string[] { "start" }, ref processExecutionDetails, null, true, false, null, true);
		}
		else
		{
			try
			{
				await GetCallInvoker().ExecuteCallAsync(typeof(IServiceMonitorSvc), "RestartAgent");
			}
			catch (Exception ex)
			{
				Log.Warn(ex, "Failed to call restart");
			}
		}
	}

	static UiCallbackHandler()
	{
		Log = LogManager.GetCurrentClassLogger();
	}
}
