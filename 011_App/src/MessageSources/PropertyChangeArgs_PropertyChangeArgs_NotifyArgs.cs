/*
 * Declares the contracts the rest of the program codes against: plain .NET interfaces for
 * messaging, user sessions, service lifecycle, VPN control, routing, network adapters and session
 * timing, a three-value connection result, and several COM interfaces identified by GUID. No
 * member here has a body, so all behaviour comes from implementers. Most COM methods share one
 * call shape: a JSON parameter string, an optional status callback of the aliased
 * completion-callback type, and an in/out native handle. System.Net.NetworkInformation supplies
 * the OperationalStatus returned by the adapter queries.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using ICallbackObject = CompletionCallbacks.ICompletionCallback;
using System.Threading;
using System.Threading.Tasks;
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Vpn;
using Topshelf;
namespace MessageSources
{
	public interface IMessageSource
	{
		event EventHandler<string> MessageReceived;

		/// <summary>
		/// The limit is nullable, so implementers must handle a missing value as well as any
		/// integer, including zero or negatives.
		/// </summary>
		void SetRetryLimit(int? limit);
	}
}
namespace UserSessions
{
	public interface IUserSessionSource
	{
		/// <summary>
		/// The setter is public, so any holder of the interface can replace the current profile,
		/// not only the implementer.
		/// </summary>
		UserProfile CurrentUser { get; set; }

		event EventHandler SessionChanged;

		void ApplyOptions(bool force = false, bool quiet = false);
	}
}
namespace ConnectResults
{
	/// <summary>
	/// Members take their default values 0, 1 and 2, so an uninitialized ConnectResult field reads
	/// as Success; reordering the members changes what default(ConnectResult) means.
	/// </summary>
	public enum ConnectResult
	{
		Success,
		Timeout,
		Error
	}
}
namespace ComOperations
{
	/// <summary>
	/// With ComImport and InterfaceIsIUnknown, the runtime maps these methods to vtable slots after
	/// the three IUnknown slots in declaration order, so adding, removing or reordering members
	/// breaks calls into the native object.
	/// </summary>
	[ComImport]
	[Guid("CE0DE604-FC37-4A1A-8FB0-2B6358ADDD89")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[ComVisible(true)]
	public interface IComOperation
	{
		/// <summary>
		/// Strings go across as null-terminated UTF-16 pointers. The progress sink is required,
		/// while the callback is marked optional and may be null. The handle is both read and
		/// written back, so callers must pass an initialized variable.
		/// </summary>
		void StartOperation([In][MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [In][MarshalAs(UnmanagedType.Interface)] IProgressSink progressSink, [In][Optional][MarshalAs(UnmanagedType.Interface)] ICallbackObject statusCallback, [In][Out][Optional] ref nint operationHandle);

		void SetCallback([In][Optional][MarshalAs(UnmanagedType.Interface)] ICallbackObject statusCallback);

		/// <summary>
		/// The caller owns the raw buffer and states its size in bytes. The result is in/out and is
		/// passed by reference so the callee can report a value back.
		/// </summary>
		void QueryValue([In][MarshalAs(UnmanagedType.LPWStr)] string name, [In] nint buffer, [In] uint bufferSize, [In][Out] ref uint result);

		void BeginOperation([In][MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [In][Optional][MarshalAs(UnmanagedType.Interface)] ICallbackObject statusCallback, [In][Out][Optional] ref nint operationHandle);
	}
}
namespace CompletionWaiters
{
	public interface ICompletionWaiter
	{
		Task<bool> WaitForCompletionAsync(CancellationToken cancellationToken);
	}
}
namespace TrustedServers
{
	public interface ITrustedServerProvider
	{
		List<TrustedWebServer> TrustedWebServers { get; set; }

		Task<bool> SetTrustedServerAsync(string server, CancellationToken cancellationToken);
	}
}
namespace ServiceEvents
{
	public interface IServiceEventSource
	{
		event EventHandler<ServiceEventArgs> SessionStateChanged;

		Task OnStartAsync();

		Task OnStopAsync();

		void OnShutdown();

		void OnPowerEvent(PowerEventCode powerEvent);

		void OnSessionChange(SessionChangeReasonCode reason);

		bool IsRunning { get; set; }

		int RetryCount { get; set; }

		TimeSpan Timeout { get; }

		bool IsPaused { get; }
	}
}
namespace RouteProviders
{
	public interface IRouteProvider
	{
		IReadOnlyList<string> GetAddedRoutes();

		string GetPrimaryRoute();
	}
}
namespace VpnControllers
{
	public interface IVpnController
	{
		VPNConnectionState CurrentConnectionState { get; }

		void OnConnectionError(ConnectionErrorType connErrorType);

		Task Reconnect(string reason);

		Task FallbackToRestricted();

		Task<ConnectionErrorType> OnConnectVpn(bool? reconnect);

		Task OnDisconnectVpn(DisconnectVpnArgs args);

		Task DisconnectVpn(DisconnectVpnArgs args);

		void ReconnectSdp();

		void OnProtocolLevelReconnect();

		int GetConnectionTimeout();

		Task<bool> WhenOpenedAndCanSend(CancellationToken cancellationToken = default(CancellationToken));

		void OnConnectionRestored();

		void OnRestrictedNetworkRetriesExhausted();

		bool IsRestrictedConnection();

		void OnHandshakeReceived();
	}
}
namespace ComStatusOperations
{
	/// <summary>
	/// Same rule as the other ComImport interfaces: the three methods bind by position, and the int
	/// returns are handed back to the caller unchanged.
	/// </summary>
	[ComImport]
	[Guid("44504365-696E-7466-4C69-62726172793A")]
	[ComVisible(true)]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IComStatusHost
	{
		int StartStatus([In][MarshalAs(UnmanagedType.LPWStr)] string value);

		int GetStatus();

		int StopStatus([In][MarshalAs(UnmanagedType.LPWStr)] string value);
	}
}
namespace IpInterfaceQueries
{
	public interface IIpInterfaceQuery
	{
		/// <summary>
		/// The row is passed by reference, so the native call can read and fill the same structure
		/// in place; the uint is the raw status code.
		/// </summary>
		uint GetInterfaceMetric(ref NativeRouting.IpHelperNative.MIB_IPINTERFACE_ROW row);

		uint SetInterfaceMetric(ref NativeRouting.IpHelperNative.MIB_IPINTERFACE_ROW row);
	}
}
namespace ServiceControllers
{
	public interface IServiceController
	{
		void Start(string serviceName, string arguments);

		event EventHandler ServiceStarted;

		event EventHandler ServiceStopped;

		string GetServiceName();

		UserProfile GetUserProfile();
	}
}
namespace NetworkAdapters
{
	public interface INetworkAdapterManager
	{
		void RegisterCallback(ICallbackHandler callback);

		Task Start(string name, string description, string path);

		bool IsAdapterPresent(string adapterName);

		/// <summary>
		/// The condition delegate is supplied by the caller; the bool result reports the outcome of
		/// the wait.
		/// </summary>
		bool WaitForAdapter(string adapterName, Func<bool> condition);

		bool IsAdapterUp(string adapterName);

		INetworkAdapter GetAdapter(string adapterName);

		OperationalStatus GetOperationalStatus(string adapterName);

		OperationalStatus GetInterfaceStatus(string adapterName);
	}
}
namespace AdapterStates
{
	public interface IAdapterState
	{
		bool IsEnabled { get; set; }

		void ResetAdapter();

		void RefreshAdapter();
	}
}
namespace ComOperationHosts
{
	[ComImport]
	[Guid("85576441-1F43-4E72-B53F-8A87B3562166")]
	[ComVisible(true)]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IComOperationHost
	{
		/// <summary>
		/// The value is read and written back through the reference; data is an untyped native
		/// pointer whose layout the interface does not describe.
		/// </summary>
		void QueryOperation([In][Out] ref uint value, nint data);

		void ReleaseOperation();

		void CompleteOperation();
	}
}
namespace SessionTimers
{
	public interface ISessionTimer
	{
		long SessionTicks { get; }

		void StartTimer();

		void StopTimer();

		void BindSession(Session session);

		void SetTimeout(TimeSpan timeout);

		void ResetTimer();

		FilterVerdict CreateSessionResult(Session session);
	}
}
namespace ComEndpoints
{
	[ComImport]
	[Guid("44504369-6E74-6666-4576-656E74733A01")]
	[ComVisible(true)]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IComEndpoint
	{
		void GetEndpointId(out Guid id);

		/// <summary>
		/// MarshalAs U8 fixes the value at 64 bits on every platform, and it is both read and
		/// written back.
		/// </summary>
		void GetEndpointValue([In] nint handle, [Out] [In] [MarshalAs(UnmanagedType.U8)] ref ulong value);
	}
}
namespace ComServiceHosts
{
	/// <summary>
	/// Its five lifecycle methods share the JSON, callback and handle shape. The lowercase stop
	/// member keeps its slot by position, so renaming it is harmless but moving it is not.
	/// </summary>
	[ComImport]
	[Guid("D4C7B8A0-5F12-4E91-B3C6-7A9D2E8F0435")]
	[ComVisible(true)]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IComServiceHost
	{
		void StartService([In][MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [In][Optional][MarshalAs(UnmanagedType.Interface)] ICallbackObject statusCallback, [In][Optional][Out] ref nint operationHandle);

		void RestartService([In][MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [In][Optional][MarshalAs(UnmanagedType.Interface)] ICallbackObject statusCallback, [In][Optional][Out] ref nint operationHandle);

		void PauseService([In][MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [In][Optional][MarshalAs(UnmanagedType.Interface)] ICallbackObject statusCallback, [In][Optional][Out] ref nint operationHandle);

		void stop([In][MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [In][Optional][MarshalAs(UnmanagedType.Interface)] ICallbackObject statusCallback, [In][Optional][Out] ref nint operationHandle);

		void ResumeService([In][MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [In][Optional][MarshalAs(UnmanagedType.Interface)] ICallbackObject statusCallback, [In][Optional][Out] ref nint operationHandle);
	}
}
namespace SessionHandlers
{
	public interface ISessionHandler
	{
		/// <summary>
		/// These members are internal, so code outside the declaring assembly can neither call them
		/// nor implement the interface.
		/// </summary>
		internal Task OnSessionStarting(SessionContext context);

		internal Task OnSessionStarted(SessionContext context);

		internal void OnSessionEnded(SessionContext context);
	}
}
namespace ComStopHosts
{
	[ComImport]
	[Guid("2EE1C3E6-F335-4E98-A5CD-74E385A3613F")]
	[ComVisible(true)]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IComStopHost
	{
		/// <summary>
		/// Same layout as the service host, but under a different GUID, so the two are separate COM
		/// interfaces even though their slots match.
		/// </summary>
		void StartStop([In][MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [In][Optional][MarshalAs(UnmanagedType.Interface)] ICallbackObject statusCallback, [In][Optional][Out] ref nint operationHandle);

		void RestartStop([In][MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [In][Optional][MarshalAs(UnmanagedType.Interface)] ICallbackObject statusCallback, [In][Optional][Out] ref nint operationHandle);

		void PauseStop([In][MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [In][Optional][MarshalAs(UnmanagedType.Interface)] ICallbackObject statusCallback, [In][Optional][Out] ref nint operationHandle);

		void stop([In][MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [In][Optional][MarshalAs(UnmanagedType.Interface)] ICallbackObject statusCallback, [In][Optional][Out] ref nint operationHandle);

		void ResumeStop([In][MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [In][Optional][MarshalAs(UnmanagedType.Interface)] ICallbackObject statusCallback, [In][Optional][Out] ref nint operationHandle);
	}
}
namespace ValueProviders
{
	public interface IValueProvider<T>
	{
		T CurrentValue { get; }

		/// <summary>
		/// The event carries no payload, so handlers must read CurrentValue to get the new value.
		/// </summary>
		event EventHandler ValueChanged;
	}
}
namespace NotificationSources
{
	public interface INotificationSource
	{
		/// <summary>
		/// The signature matches a standard EventHandler, so this method can be subscribed directly
		/// to any plain .NET event.
		/// </summary>
		void OnNotification(object sender, EventArgs e);
	}
}
