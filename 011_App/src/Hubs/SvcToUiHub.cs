/*
 * Streaming hub that lets a UI connection register for service callbacks and report its exit.
 * SetCallback puts the caller in a new group, stores a logging broadcast proxy for that group in
 * the shared callbackContext, sends any existing app config, then calls x7ay1NZLUt. OnUiExit calls
 * THwtMWEBgK and signals the service to stop.
 */
using System.Threading.Tasks;
using MagicOnion.Server.Hubs;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.WebApiInterface;
using DpcSecurityChecks;

namespace Hubs;

public class SvcToUiHub : StreamingHubBase<ISvcToUiHub, ISvcToUiCallbacks>, ISvcToUiHub, MagicOnion.IStreamingHub<ISvcToUiHub, ISvcToUiCallbacks>, MagicOnion.IStreamingHubMarker, MagicOnion.IServiceMarker
{
	private IGroup group;

	private readonly DpcCheckRunner dpcCheckRunner;

	private GuIBRayRPHBHsEkmlcW callbackContext;

	[System.Runtime.CompilerServices.SpecialName]
	private DpcCheckRunner GetDpcCheckRunner()
	{
		return dpcCheckRunner;
	}

	public SvcToUiHub(DpcCheckRunner dpcCheckRunner, GuIBRayRPHBHsEkmlcW callbackContext)
	{
		this.dpcCheckRunner = dpcCheckRunner;
		this.callbackContext = callbackContext;
	}

	public async Task SetCallback()
	{
		// The group name is a new GUID, so the group holds only this connection and broadcasts
		// reach only it.
		group = await Group.AddAsync((System.Guid.NewGuid()).ToString());
		NLog.Logger currentClassLogger = NLog.LogManager.GetCurrentClassLogger();
		object arg = "SvcToUiHub";
		int arg2 = await group.GetMemberCountAsync();
		currentClassLogger.Info($"{arg} subs count: {arg2}");
		// Replaces any proxy set by an earlier call, so later callbacks go to the newest caller's
		// group.
		callbackContext.Callback = LoggingProxy.CreateProxy<ISvcToUiCallbacks>(Broadcast(group));
		if ((object)WebApi.AppConfig != null)
		{
			callbackContext.Callback.OnAppConfigReceived((SdpAppConfig)(object)WebApi.AppConfig);
		}
		callbackContext.x7ay1NZLUt();
	}

	public Task OnUiExit()
	{
		GetDpcCheckRunner().THwtMWEBgK();
		ServiceHost.ServiceStopCoordinator.SignalServiceStop(false);
		return Task.CompletedTask;
	}

	public async Task TestCallback()
	{
		callbackContext.Callback?.OnTestCallback();
	}
}
