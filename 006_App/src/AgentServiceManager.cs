/*
 * Stops, kills, restarts and unregisters the agent's UI, services and helper processes around an
 * update or an uninstall. Every executable path is built from the installation directory in the
 * product info. PrepareAsync asks the UI to exit, stops the main and helper services through
 * StopServiceAsync (retries with process-kill fallback), then kills leftover host processes,
 * throwing if a service stays up. ResumeAgentWithReason restores any main-service start type saved
 * by StopMainServiceAsync and relaunches the UI as the current user. LoadUpdateInfoAsync asks the
 * UI whether uninstall is allowed, and CheckForUpdatesAsync shuts everything down and removes the
 * service registrations.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using App.ProductInfo;
using App.Startup;
using Exceptions;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Misc;

public class AgentServiceManager : IAsyncStartupTasks
{
	private static Logger _logger;

	private IProductInfo _productInfo;

	/// <summary>
	/// Start type read just before the main service is disabled. It stays null unless
	/// StopMainServiceAsync ran with disableServiceFirst, and ResumeAgentWithReason writes it back
	/// only when it is set.
	/// </summary>
	private ServiceAPIHelper.ServiceStartType? _originalMainServiceStartType;

	static AgentServiceManager()
	{
		_logger = LogManager.GetCurrentClassLogger();
	}

	public AgentServiceManager(IProductInfo productInfo)
		: base()
	{
		_productInfo = productInfo;
	}

	/// <summary>
	/// Runs the executable with the stop argument on a pool thread and waits up to 60 s for it to
	/// exit. If it does not, the process is killed and given another 60 s. It returns false only
	/// when Process.Start yields null; a caught exception is logged and still yields true.
	/// </summary>
	private static async Task<bool> StopAgentProcessAsync(string agentProcessName, string agentProcessExePath, string agentProcessStopCommand = "stop")
	{
		return await Task.Run(() =>
		{
			try
			{
				using Process? process = Process.Start(agentProcessExePath, agentProcessStopCommand);
				if (process == null)
				{
					_logger.Error("Failed to start " + agentProcessExePath + " with parameter stop");
					return false;
				}
				_logger.Info("Waiting for stop command to complete for agent process " + agentProcessName);
				if (!process.WaitForExit(60000))
				{
					_logger.Info("Waiting for stop command did not complete withing specified time frame, going to kill the process...");
					process.Kill();
					process.WaitForExit(60000);
				}
				else
				{
					_logger.Info("Finished waiting for stop command to complete for agent process " + agentProcessName);
				}
			}
			catch (Exception ex)
			{
				_logger.Warn(ex, "Exception (suppressed) in stopping agent process " + agentProcessName);
			}
			// True means the stop command was launched, not that the target process has ended.
			return true;
		});
	}

	/// <summary>
	/// Tries up to three rounds to bring the service to Stopped and returns whether that succeeded.
	/// An empty name returns false at once without touching the service manager.
	/// </summary>
	private async Task<bool> StopServiceAsync(string serviceName, string serviceExePath)
	{
		bool stopped = false;
		if (string.IsNullOrEmpty(serviceName))
		{
			_logger.Error("Cannot stop a service without its name");
			return false;
		}
		_logger.Info("StopAgentServiceEx: serviceName = " + serviceName + ", serviceExePath = " + serviceExePath);
		// The loop ends early once stopped is true, so the continue below after a successful stop
		// also leaves the loop.
		for (int attempt = 0; attempt < 3 && !stopped; attempt++)
		{
			stopped = ServiceHelper.CheckServiceState(serviceName, ServiceAPIHelper.ServiceState.Stopped);
			if (stopped)
			{
				_logger.Info("Service " + serviceName + " is already stopped");
				break;
			}
			// Without an executable path no stop callback is passed, so StopServiceByNameAsyncEx
			// gets only the service name and its 30000 ms timeout.
			Func<Task<bool>>? stopCallback = !string.IsNullOrEmpty(serviceExePath)
				? () => StopAgentProcessAsync(serviceName, serviceExePath, "stop")
				: null;
			stopped = await ServiceHelper.StopServiceByNameAsyncEx(serviceName, stopCallback, 30000);
			_logger.Info($"StopAgentServiceEx: StopService for service {serviceName} is {stopped}");
			if (stopped)
			{
				continue;
			}
			_logger.Info($"Attempt to stop agent service {attempt}/3 failed. Will try to kill the process");
			// Fallback when the service API cannot stop it: processes are found by executable file
			// name. If none exist, the service is treated as not running and true is returned.
			string processName = Path.GetFileNameWithoutExtension(serviceExePath);
			Process[] processes = Process.GetProcessesByName(processName);
			if (processes == null || processes.Length == 0)
			{
				_logger.Info($"No processes with name {processName} found. The service {serviceName} is not running.");
				return true;
			}
			foreach (Process process in processes)
			{
				try
				{
					// Each process gets up to 60 s to exit on its own before being killed.
					// Per-process failures are logged so the rest are still handled.
					if (!process.WaitForExit(60000))
					{
						_logger.Info($"Killing {processName}:{process.Id}...");
						process.Kill();
						process.WaitForExit();
					}
					else
					{
						_logger.Info($"Process: {processName}:{process.Id} exited within timeout period, no need to kill...");
					}
				}
				catch (Exception ex)
				{
					_logger.Warn(ex, "Failed to kill process with name " + processName);
				}
			}
			// After the kill, waits up to 5000 ms for the service to show Running or StartPending.
			// If the wait reports neither, the service did not come back and the method returns
			// true.
			if (!ServiceHelper.WaitServiceStateEx(serviceName, new List<ServiceAPIHelper.ServiceState>
			{
				ServiceAPIHelper.ServiceState.Running,
				ServiceAPIHelper.ServiceState.StartPending
			}, 5000))
			{
				return true;
			}
			_logger.Info("Noticed service " + serviceName + " automatic restart");
			if (attempt < 2)
			{
				_logger.Info("Will try to stop service " + serviceName + " again...");
			}
			// The service restarted itself, so the round's result depends on whether its process
			// is gone. If it is still running, stopped stays false and the next of the three
			// rounds begins.
			processes = Process.GetProcessesByName(processName);
			stopped = !(processes != null && processes.Length != 0);
			if (!stopped)
			{
				_logger.Warn("Service " + serviceName + " process is still running");
			}
			else
			{
				_logger.Info($"No processes with name {processName} were found. Service {serviceName} seems to be stopped.");
			}
		}
		return stopped;
	}

	/// <summary>
	/// With disableServiceFirst, the current start type is saved and the service set to Disabled
	/// before stopping. This keeps the service manager from restarting it; an unreadable start type
	/// is saved as auto-start.
	/// </summary>
	private async Task<bool> StopMainServiceAsync(bool disableServiceFirst = false)
	{
		string serviceName = DorlaTorProcess.MainServiceName;
		if (disableServiceFirst)
		{
			_originalMainServiceStartType = ServiceHelper.GetServiceStartType(serviceName);
			if (!_originalMainServiceStartType.HasValue)
			{
				_logger.Warn("Failed to retrieve original service start type for " + serviceName + ". Assuming 'Auto'.");
				_originalMainServiceStartType = ServiceAPIHelper.ServiceStartType.ServiceAutoStart;
			}
			bool disabled = ServiceHelper.SetServiceConfig(serviceName, ServiceAPIHelper.ServiceType.ServiceWin32OwnProcess, ServiceAPIHelper.ServiceStartType.ServiceDisabled, ServiceAPIHelper.ServiceError.ErrorNormal, null, null, null, null, null, null);
			_logger.Info($"SetServiceConfig for {serviceName} to Disabled: {disabled}");
		}
		// The service executable is installation directory plus product name plus the service
		// suffix, and its file name also selects the processes killed in the fallback.
		return await StopServiceAsync(serviceName, Path.Combine(_productInfo.GetUpdaterParams().InstallationDirectory, DorlaTorProcess.ProductName + DorlaTorProcess.ServiceSuffixWithExtension));
	}

	private async Task<bool> StopHelperServiceAsync()
	{
		return await StopServiceAsync(DorlaTorProcess.HelperServiceName, Path.Combine(_productInfo.GetUpdaterParams().InstallationDirectory, DorlaTorProcess.ProductName + DorlaTorProcess.HelperServiceSuffixWithExtension));
	}

	/// <summary>
	/// Returns false without doing anything when no stop argument is given, so
	/// StopAndKillProcessAsync with the default null argument only kills.
	/// </summary>
	private async Task<bool> StopProcessAsync(string exePath, string? stopCmdArg)
	{
		if (string.IsNullOrEmpty(stopCmdArg))
		{
			return false;
		}
		string processName = Path.GetFileNameWithoutExtension(exePath);
		_logger.Info("Stopping agent process. stopCmdArg: " + stopCmdArg + " exePath: " + exePath);
		bool result = await StopAgentProcessAsync(processName, exePath, stopCmdArg);
		_logger.Info($"Process {exePath} stop result: {result}");
		return result;
	}

	private async Task KillUiProcessAsync(string uiExePath)
	{
		string processName = Path.GetFileNameWithoutExtension(uiExePath);
		// Polls every 500 ms for up to 15000 ms, which is 30 checks, for the UI to exit after
		// /exit. Only if it is still present, or enumeration throws, does it fall through to the
		// path-matched kill.
		for (int waited = 0; waited < 15000; waited += 500)
		{
			bool running;
			try
			{
				running = Process.GetProcessesByName(processName).Length != 0;
			}
			catch (Exception ex)
			{
				_logger.Warn(ex, "Cannot enumerate processes with name " + processName + "; proceeding to kill");
				break;
			}
			if (!running)
			{
				_logger.Info("UI process " + processName + " exited after /exit");
				return;
			}
			await Task.Delay(500);
		}
		_logger.Warn("UI process " + processName + " still running after /exit; killing");
		await KillByPathAsync(uiExePath);
	}

	private async Task KillByPathAsync(string exePath)
	{
		await DownloadAsync(exePath);
	}

	/// <summary>
	/// Sends the optional stop command first, then kills any instance still running from exactly
	/// this path.
	/// </summary>
	private async Task StopAndKillProcessAsync(string exePath, string? stopCmdArg = null)
	{
		await StopProcessAsync(exePath, stopCmdArg);
		await KillByPathAsync(exePath);
	}

	/// <summary>
	/// Kills every running process whose file name matches the executable and whose main module
	/// path equals the argument, ignoring case. It works synchronously and returns an already
	/// completed task, and an enumeration failure is logged and ends the call quietly.
	/// </summary>
	public Task DownloadAsync(string a)
	{
		string processName = Path.GetFileNameWithoutExtension(a);
		Process[] processes;
		try
		{
			processes = Process.GetProcessesByName(processName);
		}
		catch (Exception ex)
		{
			_logger.Warn(ex, "Cannot enumerate processes with name " + processName);
			return Task.CompletedTask;
		}
		// For the argument dir\App.exe, all processes named App are examined, but any started from
		// another location are only logged and left running. Already exited ones are skipped.
		foreach (Process process in processes)
		{
			try
			{
				if (process.HasExited)
				{
					_logger.Info($"Process {processName}:{process.Id} has already exited, skipping");
				}
				else if (!process.MainModule!.FileName.Equals(a, StringComparison.OrdinalIgnoreCase))
				{
					_logger.Info($"Skipping {processName}:{process.Id} because is was started from {process.MainModule.FileName}...");
				}
				else
				{
					_logger.Info($"Killing {processName}:{process.Id}...");
					process.Kill();
					process.WaitForExit(60000);
				}
			}
			catch (Exception ex)
			{
				_logger.Warn(ex, $"Cannot kill {processName}:{process.Id}, continuing");
			}
		}
		return Task.CompletedTask;
	}

	/// <summary>
	/// Kills the main service executable by path, without going through the service manager.
	/// </summary>
	private void KillMainAgentService()
	{
		_logger.Info("Killing main agent service service");
		DownloadAsync(Path.Combine(_productInfo.GetUpdaterParams().InstallationDirectory, DorlaTorProcess.ProductName + DorlaTorProcess.ServiceSuffixWithExtension));
	}

	/// <summary>
	/// UpdateFailed is tested before UpdateCompleted, so a combined flag value is logged as a
	/// failure. Each path then restores the start type if saved and launches the UI with the reason
	/// flags composed as a command-line argument.
	/// </summary>
	public Task ResumeAgentWithReason(AppStartReasons a = AppStartReasons.UpdateCompleted, string? error = null)
	{
		if (a.HasFlag(AppStartReasons.UpdateFailed))
		{
			_logger.Info("Update failed with message: " + error + ". Resuming agent");
		}
		else if (a.HasFlag(AppStartReasons.UpdateCompleted))
		{
			_logger.Info("Update succeeded. Resuming agent");
		}
		else
		{
			_logger.Info($"Unexpected resume reason: {a}. error: {error}. Resuming agent");
		}
		if (_originalMainServiceStartType.HasValue)
		{
			bool restored = ServiceHelper.SetServiceConfig(DorlaTorProcess.MainServiceName, ServiceAPIHelper.ServiceType.ServiceWin32OwnProcess, _originalMainServiceStartType.Value, ServiceAPIHelper.ServiceError.ErrorNormal, null, null, null, null, null, null);
			_logger.Info($"Restoring main service start type to {_originalMainServiceStartType.Value}: {restored}");
		}
		string fileName = Path.Combine(_productInfo.GetUpdaterParams().InstallationDirectory, DorlaTorProcess.ProductName + DorlaTorProcess.UiSuffixWithExtension);
		bool uiStarted;
		try
		{
			// The UI is started in the current user's session with the installation directory as
			// working directory. A thrown exception counts as a failed start and is only logged;
			// the returned task completes either way.
			uiStarted = ProcessExtensions.StartProcessAsCurrentUser(fileName, AppStartReasonCmdArg.Compose(a), _productInfo.GetUpdaterParams().InstallationDirectory, true);
		}
		catch (Exception ex)
		{
			_logger.Warn(ex, "Cannot start agent as current user");
			uiStarted = false;
		}
		if (uiStarted)
		{
			_logger.Info("Resume completed");
		}
		else
		{
			_logger.Error("Failed to start an agent after update");
		}
		return Task.CompletedTask;
	}

	public Task ResumeAgent()
	{
		return ResumeAgentWithReason();
	}

	/// <summary>
	/// The string is passed on as the error text, and ManualUpdate is added to UpdateFailed when
	/// the updater parameters mark this as a manual update.
	/// </summary>
	public Task ResumeAgentAfterUpdate(string a)
	{
		AppStartReasons appStartReasons = AppStartReasons.UpdateFailed;
		if (_productInfo.GetUpdaterParams().IsManualUpdate)
		{
			appStartReasons |= AppStartReasons.ManualUpdate;
		}
		return ResumeAgentWithReason(appStartReasons, a);
	}

	/// <summary>
	/// The order matters: UI first, then the main service, then the helper service, and only then
	/// the host processes and OpenVPN. Each of those last three calls passes no stop argument, so
	/// they are kill-only.
	/// </summary>
	public async Task PrepareAsync()
	{
		_logger.Info("Stopping agent UI");
		string uiExePath = Path.Combine(_productInfo.GetUpdaterParams().InstallationDirectory, DorlaTorProcess.ProductName + DorlaTorProcess.UiSuffixWithExtension);
		await StopProcessAsync(uiExePath, "/exit");
		await KillUiProcessAsync(uiExePath);
		_logger.Info("Stopping agent service");
		// Calls with disableServiceFirst false, so no start type is saved here and a later resume
		// leaves the start type alone.
		if (!await StopMainServiceAsync(false))
		{
			_logger.Error("Failed to stop agent service.");
			throw new ErrorCodeException("Failed to stop agent service", ErrorCode.Failed);
		}
		_logger.Info("Stopping helper service if any");
		if (!await StopHelperServiceAsync())
		{
			_logger.Error("Failed to stop helper service.");
			throw new ErrorCodeException("Failed to stop helper service", ErrorCode.Failed);
		}
		_logger.Info("Killing leftover legacy wg host if any");
		await StopAndKillProcessAsync(Path.Combine(_productInfo.GetUpdaterParams().InstallationDirectory, DorlaTorProcess.ProductName + DorlaTorProcess.WgHostSuffixWithExtension));
		_logger.Info("Killing vpnhost if any");
		await StopAndKillProcessAsync(Path.Combine(_productInfo.GetUpdaterParams().InstallationDirectory, DorlaTorProcess.ProductName + DorlaTorProcess.VpnHostSuffixWithExtension));
		_logger.Info("Killing openvpn if any");
		await StopAndKillProcessAsync(Path.Combine(_productInfo.GetUpdaterParams().InstallationDirectory, DorlaTorProcess.OpenVpnExeSubPath));
		_logger.Info("Agent and service stopped");
	}

	public async Task KillMainAgent()
	{
		await Task.Run(KillMainAgentService);
	}

	/// <summary>
	/// Launches the UI with /CheckUninstallAllowed and maps its exit code: 0 gives Success, 1 gives
	/// NotAllowed, and any other code or a start failure gives Failed. It waits for the UI with no
	/// timeout, so the returned task is already complete.
	/// </summary>
	public Task<ErrorCode> LoadUpdateInfoAsync()
	{
		string installationDirectory = _productInfo.GetUpdaterParams().InstallationDirectory;
		string productName = DorlaTorProcess.ProductName;
		string uiPath = Path.Combine(installationDirectory, productName + DorlaTorProcess.UiSuffixWithExtension);
		FileInfo fileInfo = new FileInfo(uiPath);
		// A missing or zero-length UI executable means the prompt cannot run, so uninstall is
		// allowed with Success instead of being blocked.
		if (!(fileInfo.Exists && fileInfo.Length > 0))
		{
			_logger.Info($"CheckIfCanUninstall: {uiPath} is missing or empty " + $"(Exists={fileInfo.Exists}, Length={(fileInfo.Exists ? fileInfo.Length : 0L)}). " + $"Skipping uninstall code prompt and allowing uninstall (broken install state).");
			return Task.FromResult(ErrorCode.Success);
		}
		_logger.Info("Launching UI to check if user allows uninstall: " + uiPath + " /CheckUninstallAllowed");
		try
		{
			ProcessStartInfo startInfo = new ProcessStartInfo
			{
				FileName = uiPath,
				Arguments = "/CheckUninstallAllowed",
				UseShellExecute = false,
				CreateNoWindow = false,
				WindowStyle = ProcessWindowStyle.Normal
			};
			using Process? process = Process.Start(startInfo);
			if (process == null)
			{
				_logger.Warn("CheckIfCanUninstall: failed to start " + uiPath);
				return Task.FromResult(ErrorCode.Failed);
			}
			_logger.Info($"CheckIfCanUninstall: UI process started, PID={process.Id}");
			process.WaitForExit();
			if (process.ExitCode == 0)
			{
				_logger.Info("User confirmed that he can uninstall");
				return Task.FromResult(ErrorCode.Success);
			}
			if (process.ExitCode == 1)
			{
				_logger.Warn($"CheckIfCanUninstall: user cancelled or UI returned exit code {process.ExitCode}. Aborting uninstall.");
				return Task.FromResult(ErrorCode.NotAllowed);
			}
			_logger.Warn($"CheckIfCanUninstall: UI returned exit code {process.ExitCode}. Aborting uninstall.");
			return Task.FromResult(ErrorCode.Failed);
		}
		catch (Exception ex)
		{
			_logger.Warn(ex, "CheckIfCanUninstall: failed to start " + uiPath);
			return Task.FromResult(ErrorCode.Failed);
		}
	}

	/// <summary>
	/// Shuts down the UI, main service and all helper executables, then has the service executable
	/// remove data (when removeData is set) and uninstall itself. Afterwards it deletes the main
	/// service through sc and removes the helper and VPN host registrations. It returns true
	/// whatever the individual steps report.
	/// </summary>
	public async Task<bool> CheckForUpdatesAsync(bool removeData = true)
	{
		string installationDirectory = _productInfo.GetUpdaterParams().InstallationDirectory;
		string productName = DorlaTorProcess.ProductName;
		string uiExePath = Path.Combine(installationDirectory, productName + DorlaTorProcess.UiSuffixWithExtension);
		string serviceExePath = Path.Combine(installationDirectory, productName + DorlaTorProcess.ServiceSuffixWithExtension);
		string helperServiceExePath = Path.Combine(installationDirectory, productName + DorlaTorProcess.HelperServiceSuffixWithExtension);
		string wgHostExePath = Path.Combine(installationDirectory, productName + DorlaTorProcess.WgHostSuffixWithExtension);
		string vpnHostExePath = Path.Combine(installationDirectory, productName + DorlaTorProcess.VpnHostSuffixWithExtension);
		await StopProcessAsync(uiExePath, "/exit");
		await DownloadAsync(uiExePath);
		// The UI is killed again after the service stop in case it reappeared while the service
		// was being stopped.
		await StopMainServiceAsync(false);
		await DownloadAsync(uiExePath);
		await DownloadAsync(serviceExePath);
		await DownloadAsync(helperServiceExePath);
		await DownloadAsync(wgHostExePath);
		await DownloadAsync(vpnHostExePath);
		// The same details value is passed by reference to every TryExecute call below; none of
		// their results change the flow.
		ProcessExecutionDetails details = default;
		if (removeData)
		{
			ProcessExtensions.TryExecute(serviceExePath, new object[] { "removeData" }, ref details, null, false, true, null, true, 600000, 1, false);
		}
		ProcessExtensions.TryExecute(serviceExePath, new object[] { "stopAndUninstall" }, ref details, null, false, true, null, true, 600000, 1, false);
		string mainServiceName = DorlaTorProcess.MainServiceName;
		// The service's access rules must allow deletion before sc delete can remove it. A failure
		// is logged and deletion is still attempted.
		if (ServiceHelper.AllowServiceDeletion(mainServiceName) == ServiceDaclEditResult.Failed)
		{
			_logger.Error("Uninstall: failed to restore deletability of the '" + mainServiceName + "' service");
		}
		ProcessExtensions.TryExecute("cmd.exe", new object[] { "/c", "sc", "delete", mainServiceName }, ref details, null, false, true, null, true, 600000, 1, false);
		RemoveLeftoverService(DorlaTorProcess.HelperServiceName);
		RemoveLeftoverService(DorlaTorProcess.VpnHostServiceName);
		return true;
	}

	/// <summary>
	/// Does nothing when the named service does not exist. Otherwise it stops it and then deletes
	/// the registration, logging whether the delete succeeded.
	/// </summary>
	private static void RemoveLeftoverService(string a)
	{
		if (ServiceHelper.ServiceExists(a))
		{
			ServiceHelper.StopServiceByName(a);
			if (ServiceHelper.DeleteService(a))
			{
				_logger.Info("Uninstall: removed the leftover '" + a + "' service registration");
			}
			else
			{
				_logger.Warn("Uninstall: failed to delete the leftover '" + a + "' service registration");
			}
		}
	}
}
