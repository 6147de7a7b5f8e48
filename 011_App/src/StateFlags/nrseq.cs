using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using CertificateStore;
using Google.Protobuf.Reflection;
using Grpc.Core;
using Grpc.Net.Client;
using Grpc.Net.Client.Configuration;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.Vpn;
using ConfigurationManager = DorlaTor.Core.ConfigurationManager;

namespace StateFlags
{
	public struct FeatureFlags
	{
		public FeatureFlags(bool primaryEnabled = true, bool secondaryEnabled = true)
		{
			this.PrimaryEnabled = primaryEnabled;
			this.SecondaryEnabled = secondaryEnabled;
		}

		/// <summary>
		/// Bits are inverted: a set bit disables the feature, so 0 means both enabled and 3 means
		/// both disabled.
		/// </summary>
		public FeatureFlags(uint bits)
		{
			this.PrimaryEnabled = ((bits & 1U) == 0U);
			this.SecondaryEnabled = ((bits & 2U) == 0U);
		}

		/// <summary>
		/// Inverse of the uint constructor, for example Primary enabled and Secondary disabled
		/// gives 2.
		/// </summary>
		internal uint ToBits()
		{
			uint num = 0U;
			if (!this.PrimaryEnabled)
			{
				num |= 1U;
			}
			if (!this.SecondaryEnabled)
			{
				num |= 2U;
			}
			return num;
		}

		/// <summary>
		/// Mask covering both flag bits, 1 and 2.
		/// </summary>
		internal uint AllBits()
		{
			return 3U;
		}

		public readonly bool PrimaryEnabled;

		public readonly bool SecondaryEnabled;
	}
}

namespace CacheIpc
{
	public class CacheServiceAdapter : ICacheSvc
	{
		public CacheServiceAdapter(SwgAlwaysOnCache.CacheService cacheService)
		{
			this.cacheService = cacheService;
		}

		public Task<SwgAlwaysOnCache.GlobalConfigCache> GetGlobalConfigCache()
		{
			// A null cache service yields a completed task with a null value rather than a fault.
			return Task.FromResult<SwgAlwaysOnCache.GlobalConfigCache>(this.cacheService?.GlobalConfigCacheValue);
		}

		private SwgAlwaysOnCache.CacheService cacheService;
	}
}

namespace ServiceMonitors
{
	public class AgentMonitor : IServiceMonitorSvc
	{
		public static bool HasS0SleepState()
		{
			string text = AgentMonitor.PowerCfgPath;
			ProcessExecutionDetails processExecutionDetails;
			// True only when powercfg succeeds and the first "(S" plus digit match in its output
			// is "(S0".
			return text.TryExecute(new object[]
			{
				"/AVAILABLESLEEPSTATES"
			}, out processExecutionDetails, null, false, true, null, true, 2147483647, 1, false) && AgentMonitor.SleepStateRegex.Match(processExecutionDetails.Output).Value == "(S0";
		}

		public static bool IsS0InActiveScheme()
		{
			string text = AgentMonitor.PowerCfgPath;
			ProcessExecutionDetails processExecutionDetails;
			return text.TryExecute(new object[]
			{
				"/GETACTIVESCHEME"
			}, out processExecutionDetails, null, false, true, null, true, 2147483647, 1, false) && processExecutionDetails.Output.Contains("S0");
		}

		public event EventHandler UiProcessChanged;

		static AgentMonitor()
		{
			AgentMonitor.Log = LogManager.GetCurrentClassLogger();
			AgentMonitor.SleepStateRegex = new Regex("\\(S\\d", RegexOptions.Compiled);
			AgentMonitor.PowerCfgPath = Path.Combine(Environment.SystemDirectory, "powercfg.exe");
			// Runs powercfg once per process when the class is first used; the result is cached
			// for the process lifetime.
			AgentMonitor.SupportsS0Sleep = AgentMonitor.HasS0SleepState();
		}

		public AgentMonitor(IIpcServer ipcServer, IServerCallInvoker callInvoker)
		{
			this.uiProcessId = -1;
			this.knownUiPids = new List<int>();
			this.clientConnectedEvent = new ManualResetEventSlim(false);
			this.ipcServer = ipcServer;
			this.ipcServer.OnClientConnected += this.HandleClientConnected;
			this.currentProcessId = Process.GetCurrentProcess().Id;
			callInvoker.RegisterCallHandler(typeof(IServiceMonitorSvc), this);
		}

		public bool WaitClientConnected(CancellationToken cancellationToken = default(CancellationToken))
		{
			// Snapshot taken before the wait; success needs the signal within 30 seconds and the
			// same UI pid afterwards, so a connect from another process returns false.
			int num = this.uiProcessId;
			// Resetting first discards a signal left from an earlier connect, so only a connect
			// after this call counts.
			this.clientConnectedEvent.Reset();
			bool flag = this.clientConnectedEvent.Wait(30000, cancellationToken);
			AgentMonitor.Log.Info(string.Format("{0}: result = {1} prevPid = {2} currentPid = {3}", new object[]
			{
				"WaitClientConnected",
				flag,
				num,
				this.uiProcessId
			}));
			return flag && num == this.uiProcessId;
		}

		private void HandleClientConnected(object sender, ClientConnectedEventArgs e)
		{
			int clientPid = e.ClientPid;
			try
			{
				// Connections from processes other than the UI executable are ignored; a pid that
				// cannot be opened, for example one that has already exited, is logged and
				// ignored.
				if (Process.GetProcessById(clientPid).ProcessName != DorlaTorProcess.UiExeName)
				{
					return;
				}
			}
			catch (Exception ex)
			{
				AgentMonitor.Log.Error(ex);
				return;
			}
			// A reconnect counts as a UI change only when a different UI pid was already recorded
			// and the new pid is one seen before; a first-time pid is remembered and treated as a
			// plain connect.
			bool flag = this.uiProcessId != -1 && this.uiProcessId != clientPid;
			if (flag)
			{
				if (this.knownUiPids.Contains(clientPid))
				{
					flag = true;
					this.knownUiPids.Remove(clientPid);
				}
				else
				{
					flag = false;
					// Keeps the outgoing pid so that a later reconnect from it is recognised as
					// switching back.
					if (-1 != this.uiProcessId && !this.knownUiPids.Contains(this.uiProcessId))
					{
						this.knownUiPids.Add(this.uiProcessId);
					}
				}
			}
			if (flag)
			{
				try
				{
					string value = Process.GetProcessById(this.uiProcessId).OwnerSidStr();
					AgentMonitor.Log.Trace("Current UI sid: " + value);
				}
				catch
				{
				}
			}
			if (this.uiProcessId != clientPid)
			{
				this.uiProcessId = clientPid;
			}
			// Set on every accepted UI connect, including the first and reconnects from the same
			// pid, to release WaitClientConnected.
			this.clientConnectedEvent.Set();
			if (flag)
			{
				Event.RaiseEvent(this, this.UiProcessChanged, null);
			}
		}

		public bool IsUiRunning() => this.uiProcessId >= 0; // as ServiceMonitoring.ServiceMonitor answers IServiceMonitorSvc

		public bool IsClientExited()
		{
			// -1 means no UI has connected yet, which is not reported as exited.
			if (this.uiProcessId < 0)
			{
				return false;
			}
			try
			{
				int id = this.uiProcessId;
				return Process.GetProcessById(id).HasExited;
			}
			catch (Exception)
			{
			}
			// Reached when the pid can no longer be looked up, which is treated as exited.
			return true;
		}

		public async Task RestartAgent()
		{
			if (Path.GetFileNameWithoutExtension(Utils.GetUiExePath()).KillProcess())
			{
				Utils.GetUiExePath().StartProcessAsCurrentUser(AppStartReasonCmdArg.Compose(AppStartReasons.AgentRestart), DorlaTorProcess.ExeDir, true);
			}
			// FailFast ends the process at once without running finally blocks or finalizers, so
			// the UI restart above must be issued before this is queued.
			Task.Factory.StartNew(() => Environment.FailFast("Restarting agent", new Exception("Restarting agent")));
			// The IPC dispose waits 2 seconds and normally never runs because FailFast ends the
			// process first; it only matters if FailFast is delayed.
			Task.Factory.StartNew<Task>(this.DisposeIpcAsync);
		}

		private async Task DisposeIpcAsync()
		{
			await Task.Delay(2000);
			this.ipcServer.Dispose();
		}

		private static readonly Logger Log;

		private static readonly Regex SleepStateRegex;

		private static readonly string PowerCfgPath;

		private static readonly bool SupportsS0Sleep;

		private readonly IIpcServer ipcServer;

		private int currentProcessId;

		private int uiProcessId;

		private List<int> knownUiPids;

		private ManualResetEventSlim clientConnectedEvent;
	}
}

namespace GrpcConnections
{
	internal class YarkonGrpcClient
	{
		public GrpcChannel GetChannel()
		{
			return this.channel;
		}

		private void SetChannel(GrpcChannel value)
		{
			this.channel = value;
		}

		public bool IsChannelMissing()
		{
			return this.GetChannel() == null;
		}

		public void Connect()
		{
			try
			{
				string certificatePem = ClientCertificateProvider.GetCertificatePem();
				string privateKeyPem = ClientCertificateProvider.GetPrivateKeyPem();
				// The PEM strings are already read here, so releasing the provider's material does
				// not affect the certificate built below.
				ClientCertificateProvider.ReleaseKeyMaterial();
				X509Certificate2 x509Certificate = X509Certificate2.CreateFromPem(certificatePem, privateKeyPem);
				X509Certificate2 pemCertificate = x509Certificate;
				// Re-importing through PFX export gives a certificate whose key is held by the
				// platform store rather than an ephemeral PEM key, which TLS client authentication
				// on Windows can require.
				x509Certificate = new X509Certificate2(x509Certificate.Export(X509ContentType.Pfx));
				pemCertificate.Dispose();
				HttpClientHandler httpClientHandler = new HttpClientHandler();
				httpClientHandler.ClientCertificates.Add(x509Certificate);
				new HttpClient(httpClientHandler);
				// One retry at most, only for Unavailable status, applied to every method through
				// the default name.
				MethodConfig methodConfig = new MethodConfig
				{
					Names = 
					{
						MethodName.Default
					},
					RetryPolicy = new RetryPolicy
					{
						MaxAttempts = new int?(2),
						InitialBackoff = new TimeSpan?(TimeSpan.FromSeconds(1.0)),
						MaxBackoff = new TimeSpan?(TimeSpan.FromSeconds(5.0)),
						BackoffMultiplier = new double?(1.5),
						RetryableStatusCodes = 
						{
							StatusCode.Unavailable
						}
					}
				};
				// A missing Yarkon.Address setting makes ForAddress throw; the error is logged and
				// the channel stays null, which IsChannelMissing reports.
				GrpcChannel grpcChannel = GrpcChannel.ForAddress(ConfigurationManager.AppSettings["Yarkon.Address"], new GrpcChannelOptions
				{
					HttpHandler = httpClientHandler,
					ServiceConfig = new ServiceConfig
					{
						MethodConfigs = 
						{
							methodConfig
						}
					}
				});
				this.SetChannel(grpcChannel);
			}
			catch (Exception ex)
			{
				YarkonGrpcClient.Log.Error(ex, "Failed to create gRPC connection with Yarkon server");
			}
		}

		public YarkonGrpcClient()
		{
		}

		private static Logger Log = LogManager.GetCurrentClassLogger();

		private GrpcChannel channel;
	}
}

namespace ComInterop
{
	[ComImport]
	[Guid("15952F3C-45B9-4C98-A639-C2EF01D51CAD")]
	[ComVisible(true)]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface ICertificateRequest
	{
		void SubmitRequest([In] [MarshalAs(UnmanagedType.LPWStr)] string request, [In] [MarshalAs(UnmanagedType.Interface)] RequestContext context, [In] [Optional] [MarshalAs(UnmanagedType.Interface)] IPolicyHandler policyHandler, [In] [Out] [Optional] ref IntPtr result);

		void ApplyPolicy([In] [Optional] [MarshalAs(UnmanagedType.Interface)] IPolicyHandler policyHandler);
	}
}

namespace VpnStateEvents
{
	internal delegate bool VpnStateChangeHandler(VPNConnectionState currentState, VPNConnectionState previousState);
}

namespace ProtoHeaders
{
	public enum HttpHeaderField
	{
		[OriginalName("UNKNOWN")]
		Unknown,
		[OriginalName("HTTP_HEADER_NAME")]
		HeaderName,
		[OriginalName("HTTP_HEADER_VALUE")]
		HeaderValue
	}
}

namespace NetworkServices
{
	public interface INetworkEnvironment
	{
		void ApplyAdapterConfig(AdapterSettings settings);

		Task ConfigureAdapterAsync(string adapterName, string parameter1, string parameter2);

		bool AdapterExists(string adapterName);

		bool WaitForAdapter(string adapterName, Func<bool> condition);

		bool IsAdapterUp(string adapterName);

		NetworkInterface GetAdapter(string adapterName);

		OperationalStatus GetAdapterStatus(string adapterName);

		OperationalStatus GetOperationalStatus(string adapterName);

		DateTime GetLastChangeTime(string adapterName);
	}
}

namespace VpnConnectionEvents
{
	public interface IVpnConnection
	{
		VPNConnectionState ConnectionState { get; }

		VPNConfigBase GetConfig();

		VpnConnectionInfo GetConnectionInfo(string name);

		Task<VPNConnectionState> WhenInState(VPNConnectionState state);

		NetworkInterface GetNetworkInterface();

		Action<ConnectionStateCallbackArgs> GetStateCallback();

		void SetStateCallback(Action<ConnectionStateCallbackArgs> callback);

		event EventHandler<ConnectionStateChangedArgs> OnConnectionStateChanged;
	}
}
