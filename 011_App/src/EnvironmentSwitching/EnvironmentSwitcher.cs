/*
 * Switches the process to another environment in a fixed order. It checks the name, closes the
 * SDPv1 channel if one was supplied, commits the name to the static ConfigurationManager, and
 * passes it to the injected configuration's Identity. It then tells any attached UI in the
 * background and reconnects Yarkon and SDPv2. The old name is taken first so the UI hears only of
 * a real change. Failures after the commit are logged and never undo it.
 */
using System;
using System.Threading.Tasks;
using NLog;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Sdp;

namespace EnvironmentSwitching;

public sealed class EnvironmentSwitcher : IEnvironmentUpdater
{
	private static readonly Logger Log;

	private readonly YarkonEventReporter _yarkonReporter;

	private readonly SdpV2Manager _sdpV2Manager;

	private readonly global::DorlaTor.Core.Configuration.ConfigurationManager _configurationManager;

	private readonly IHolder<ISvcToUiCallbacks> _clientCallbackProvider;

	private readonly Lazy<ISdpChannel<SdpChannelState>> _sdpV1Channel;

	public string GetUpdateStatus() => global::DorlaTor.Core.ConfigurationManager.CurrentEnvironment;

	/// <summary>
	/// The first four dependencies are required and throw ArgumentNullException when null.
	/// sdpV1Channel may be null, in which case no SDPv1 channel is closed on a switch.
	/// </summary>
	public EnvironmentSwitcher(YarkonEventReporter yarkonReporter, SdpV2Manager sdpV2Manager, global::DorlaTor.Core.Configuration.ConfigurationManager configurationManager, IHolder<ISvcToUiCallbacks> clientCallbackProvider, Lazy<ISdpChannel<SdpChannelState>> sdpV1Channel = null)
	{
		_yarkonReporter = yarkonReporter ?? throw new ArgumentNullException("yarkonReporter");
		_sdpV2Manager = sdpV2Manager ?? throw new ArgumentNullException("sdpV2Manager");
		_configurationManager = configurationManager ?? throw new ArgumentNullException("configurationManager");
		_clientCallbackProvider = clientCallbackProvider ?? throw new ArgumentNullException("clientCallbackProvider");
		_sdpV1Channel = sdpV1Channel;
	}

	public async Task UpdateEnvironment(string environment)
	{
		string previousEnvironment = global::DorlaTor.Core.ConfigurationManager.SnapshotEnvironment();
		// An invalid name returns before anything is closed or changed.
		if (!global::DorlaTor.Core.ConfigurationManager.IsEnvironmentValid(environment))
		{
			Log.Warn("Environment " + environment + " is not allowed; skipping the SDPv1 teardown");
			return;
		}
		// The close runs before the commit, and a close failure is logged inside without stopping
		// the switch.
		await CloseSdpV1ChannelAsync().ConfigureAwait(continueOnCapturedContext: false);
		global::DorlaTor.Core.ConfigurationManager.UpdateEnvironment(environment);
		Log.Info("phase[1/3 of identity] - environment switch - setting environment: " + global::DorlaTor.Core.ConfigurationManager.CurrentEnvironment);
		_configurationManager.Identity.setEnvironment(global::DorlaTor.Core.ConfigurationManager.CurrentEnvironment);
		NotifyEnvironmentChanged(previousEnvironment, environment);
		// Yarkon and SDPv2 reconnect one after the other. Each failure is logged and swallowed, so
		// the call completes even if both fail.
		try
		{
			_yarkonReporter.ReconnectYarkonChannel();
		}
		catch (Exception ex)
		{
			Log.Warn(ex, "Yarkon environment refresh failed during env switch; leaving it to Yarkon's own initialization");
		}
		try
		{
			await _sdpV2Manager.Reconnect().ConfigureAwait(continueOnCapturedContext: false);
		}
		catch (Exception ex)
		{
			Log.Error(ex, "sdpv2 connection failed during env switch");
		}
	}

	private void NotifyEnvironmentChanged(string previousEnvironment, string requestedEnvironment)
	{
		// No notice is sent when the committed value differs from the request or nothing changed.
		// Both checks ignore case, so moving from prod to PROD sends nothing.
		if (!string.Equals(global::DorlaTor.Core.ConfigurationManager.SnapshotEnvironment(), requestedEnvironment, StringComparison.OrdinalIgnoreCase) || string.Equals(previousEnvironment, requestedEnvironment, StringComparison.OrdinalIgnoreCase))
		{
			return;
		}
		Log.Info("Environment changed " + previousEnvironment + " -> " + requestedEnvironment);
		// The task runs on the thread pool and is not awaited, so reconnection proceeds without
		// waiting for the UI. Errors are caught inside because nothing observes the task.
		Task.Run(delegate
		{
			try
			{
				ISvcToUiCallbacks iSvcToUiCallbacks = _clientCallbackProvider.GetValue();
				if (iSvcToUiCallbacks == null)
				{
					Log.Info("No UI attached for the environment change; it re-reads at process start");
				}
				else
				{
					iSvcToUiCallbacks.OnEnvironmentChanged();
					Log.Info("Notified the UI of the environment change");
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Failed to notify the UI of the environment change");
			}
		});
	}

	private async Task CloseSdpV1ChannelAsync()
	{
		try
		{
			// Reading Value creates the channel if the Lazy has not yet done so.
			ISdpChannel<SdpChannelState> iSdpChannel = _sdpV1Channel?.Value;
			if (iSdpChannel != null)
			{
				await iSdpChannel.CloseForEnvSwitchAsync(default(System.Threading.CancellationToken)).ConfigureAwait(continueOnCapturedContext: false);
			}
		}
		catch (Exception ex)
		{
			Log.Error(ex, "Failed to close the SDPv1 channel before the env switch; committing anyway");
		}
	}

	static EnvironmentSwitcher()
	{
		Log = LogManager.GetCurrentClassLogger();
	}
}
