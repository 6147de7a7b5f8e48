/*
 * Sends outgoing DNS queries to a configured server when redirection is enabled. TryRedirect
 * accepts a captured packet bound for port 53 and parses it. If redirection is on, it forwards the
 * payload from a new UDP socket in the background. A reply that matches is passed to the injection
 * callback, together with the query's original remote endpoint. The fields _enabled and
 * _targetServerAddress are guarded by _syncRoot. EnableRedirect and DisableRedirect toggle them,
 * and each returns false if already in that state.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Net.Sockets;
using NLog;
using ARSoft.Tools.Net.Dns;
using LogFormatting;

namespace DnsRedirection
{
	public class DnsRedirector
	{
		private static readonly Logger Log;

		private static readonly int DnsPort;

		/// <summary>
		/// Guards _enabled and _targetServerAddress, which are read by TryRedirect and written by
		/// the enable and disable methods.
		/// </summary>
		private readonly object _syncRoot;

		private readonly PacketInjection.InjectionCallback _injectionCallback;

		private bool _enabled;

		private IPEndPoint _targetServerAddress;

		public DnsRedirector(PacketInjection.InjectionCallback injectionCallback)
		{
			_syncRoot = new object();
			if (injectionCallback == null)
			{
				Log.Error("injectionCallback parameter is absent");
				throw new ArgumentNullException("injectionCallback");
			}
			_injectionCallback = injectionCallback;
		}

		/// <summary>
		/// The caller must hold _syncRoot. While redirection is enabled, a second call does not
		/// replace the target: EnableRedirect(A) followed by EnableRedirect(B) returns false and
		/// keeps A.
		/// </summary>
		private bool EnableRedirectCore(IPEndPoint targetServerAddress)
		{
			if (_enabled)
			{
				return false;
			}
			_targetServerAddress = targetServerAddress;
			_enabled = true;
			Log.Info("[DnsRedirector] ------------------------------ Enabled ------------------------------");
			return true;
		}

		/// <summary>
		/// Clears the target as well, so it is null whenever redirection is disabled.
		/// </summary>
		private bool DisableRedirectCore()
		{
			if (!_enabled)
			{
				return false;
			}
			_enabled = false;
			_targetServerAddress = null;
			Log.Info("[DnsRedirector] ------------------------------ Disabled ------------------------------");
			return true;
		}

		public bool EnableRedirect(IPEndPoint targetServerAddress)
		{
			lock (_syncRoot)
			{
				return EnableRedirectCore(targetServerAddress);
			}
		}

		public bool DisableRedirect()
		{
			lock (_syncRoot)
			{
				return DisableRedirectCore();
			}
		}

		/// <summary>
		/// Returns true only once a forward has been started, before any reply arrives. False means
		/// the packet was not taken: null endpoints, a port other than 53, an unparseable or
		/// non-query message, redirection disabled, or a packet already addressed to the target.
		/// </summary>
		public bool TryRedirect(ulong id, IPEndPoint local, IPEndPoint remote, byte[] payload, byte[] options)
		{
			if (local == null || remote == null)
			{
				Log.Debug("[DnsRedirector] Remote or local parameters are null");
				return false;
			}
			// Only the destination port is checked; for example, a query sent to port 5353 returns
			// false.
			if (remote.Port != DnsPort)
			{
				return false;
			}
			DnsMessage dnsMessage = null;
			try
			{
				dnsMessage = DnsMessage.Parse(payload);
			}
			catch (Exception innerException)
			{
				Log.Warn(innerException, $"[DnsRedirector] Failed to parse DnsMessage: {payload}; {LogFormatter.FormatConnection(local, remote, true, false)}");
				return false;
			}
			if (!dnsMessage.IsQuery)
			{
				Log.Warn("[DnsRedirector] Received a non-query DNS message: " + $"{LogFormatter.FormatMessage(dnsMessage)}, {LogFormatter.FormatConnection(local, remote, true, false)}");
				return false;
			}
			// Target and callback are copied under the lock. The background task then uses this
			// snapshot even if redirection is disabled before it runs.
			IPEndPoint targetServerAddress = null;
			PacketInjection.InjectionCallback injectionCallback = null;
			lock (_syncRoot)
			{
				if (!_enabled)
				{
					return false;
				}
				// A packet already going to the target server is left alone, so it is not
				// forwarded to that same server.
				if (remote.Equals(_targetServerAddress))
				{
					Log.Info("[DnsRedirector] Skipped: " + LogFormatter.FormatConnection(local, remote, true, false) + " " + LogFormatter.FormatMessage(dnsMessage));
					return false;
				}
				targetServerAddress = _targetServerAddress;
				injectionCallback = _injectionCallback;
			}
			Log.Info("[DnsRedirector] Processing: " + LogFormatter.FormatConnection(local, remote, true, false) + " " + LogFormatter.FormatMessage(dnsMessage));
			// Fire-and-forget: TryRedirect does not wait for this task, and exceptions thrown
			// inside it do not reach the caller.
			Task.Run(async delegate
			{
				using UdpClient udpClient = new UdpClient(AddressFamily.InterNetwork);
				// The socket is IPv4-only, so the target is expected to be an IPv4 endpoint.
				if (await udpClient.SendAsync(payload, payload.Length, targetServerAddress) != payload.Length)
				{
					Log.Error($"[DnsRedirector] Failed to send DNS request to {targetServerAddress}");
				}
				else
				{
					// Only one datagram is awaited, for at most 10000 ms; then the socket is disposed.
					Task<UdpReceiveResult> receiveTask = udpClient.ReceiveAsync();
					if (await Task.WhenAny(receiveTask, Task.Delay(10000)) != receiveTask)
					{
						Log.Warn($"[DnsRedirector] No reply from {targetServerAddress}. Original dns message: {LogFormatter.FormatMessage(dnsMessage)}");
						return;
					}
					UdpReceiveResult udpReceiveResult = await receiveTask;
					// A datagram from any other sender ends the attempt with a warning; no further
					// datagram is awaited.
					if (!udpReceiveResult.RemoteEndPoint.Equals(targetServerAddress))
					{
						Log.Warn($"[DnsRedirector] Received unexpected result. Expected: {LogFormatter.FormatEndPoint(targetServerAddress, false, "<null>")}, " + $"Received from: {LogFormatter.FormatEndPoint(udpReceiveResult.RemoteEndPoint, false, "<null>")}. " + $"Original dns message: {LogFormatter.FormatMessage(dnsMessage)}");
					}
					else
					{
						DnsMessage dnsMessage2 = null;
						try
						{
							dnsMessage2 = DnsMessage.Parse(udpReceiveResult.Buffer);
						}
						catch (Exception ex)
						{
							Log.Warn(ex, $"[DnsRedirector] Reply parsing failed. " + $"bufferSize={udpReceiveResult.Buffer?.Length}, " + $"Original DnsMessage: {LogFormatter.FormatMessage(dnsMessage)}");
							dnsMessage2 = null;
							return;
						}
						// A reply counts only if its transaction id matches the original query.
						if (dnsMessage2.TransactionID != dnsMessage.TransactionID)
						{
							Log.Warn($"[DnsRedirector] Received a reply with mismatched transaction id. " + $"Expected: {dnsMessage.TransactionID}, Received: {dnsMessage2.TransactionID}" + $"Original DnsMessage: {LogFormatter.FormatMessage(dnsMessage)}, " + $"Reply DnsMessage: {LogFormatter.FormatMessage(dnsMessage2)}");
						}
						else
						{
							Log.Info($"[DnsRedirector] Received response." + $"Original DnsMessage: {LogFormatter.FormatMessage(dnsMessage)}, " + $"Reply DnsMessage: {LogFormatter.FormatMessage(dnsMessage2)}");
							// The reply buffer is injected as if it came from the server
							// originally queried (remote). The id and options from the captured
							// packet are passed through unchanged.
							injectionCallback?.Invoke(id, remote, udpReceiveResult.Buffer, options);
						}
					}
				}
			});
			return true;
		}

		public bool GetEnabled()
		{
			lock (_syncRoot)
			{
				return _enabled;
			}
		}

		static DnsRedirector()
		{
			Log = LogManager.GetLogger("dns.redirection");
			// 53 is the standard DNS port.
			DnsPort = 53;
		}
	}
}
