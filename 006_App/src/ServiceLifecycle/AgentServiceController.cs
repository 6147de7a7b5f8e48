/*
 * Stops, kills, restarts and uninstalls the agent's UI, main service, helper service and tunnel
 * processes, with every executable path built from the installation directory the install context
 * reports. StopAllAsync asks the UI to exit, stops the main service, kills leftover UI processes,
 * stops the helper service, and then kills the WG host and OpenVPN processes. If the UI does not
 * confirm its exit, the main service is first set to Disabled and its earlier start type is kept
 * in m_origMainServiceStartType. ResumeAgentAsync restores that start type only when it was saved
 * on the same instance, so it should run after StopAllAsync. CheckIfCanUninstallAsync reads the
 * user's decision from the UI's exit code, and UninstallAsync kills everything and then runs the
 * removal commands.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Misc;
using static DorlaTor.Core.Misc.ServiceAPIHelper;

namespace ServiceLifecycle
{
    public class AgentServiceController : ControllerBase
    {
        private static Logger sLogger = LogManager.GetCurrentClassLogger();

        private IInstallContext m_context;

        /// <summary>
        /// Stays null until StopAgentService runs with disableServiceFirst set. ResumeAgentAsync
        /// uses it to undo the Disabled start type, and nothing in this class clears it.
        /// </summary>
        private ServiceStartType? m_origMainServiceStartType = null;

        public AgentServiceController(IInstallContext context)
        {
            m_context = context;
        }

        /// <summary>
        /// Runs the agent executable with a stop argument on a worker thread and waits up to
        /// ProcessExecutionTimeout (60000 ms) for that command to finish. It returns false only
        /// when Process.Start returns null. Any exception is logged and still returns true, so
        /// callers cannot tell a thrown failure from success.
        /// </summary>
        private static async Task<bool> StopAgentProcess(string agentProcessName, string agentProcessExePath, string agentProcessStopCommand = "stop")
        {
            return await Task.Run(() =>
            {
                try
                {
                    using (var agentProcess = Process.Start(agentProcessExePath, agentProcessStopCommand))
                    {
                        if (agentProcess == null)
                        {
                            sLogger.Error($"Failed to start {agentProcessExePath} with parameter stop");
                            return false;
                        }
                        sLogger.Info($"Waiting for stop command to complete for agent process {agentProcessName}");
                        // If the stop command times out, only the process started here is killed,
                        // not the agent it was asked to stop. The second wait gives the kill up to
                        // another 60000 ms.
                        if (!agentProcess.WaitForExit(ProcessExecutionTimeout))
                        {
                            sLogger.Info($"Waiting for stop command did not complete withing specified time frame, going to kill the process...");
                            agentProcess.Kill();
                            agentProcess.WaitForExit(ProcessExecutionTimeout);
                        }
                        else
                        {
                            sLogger.Info($"Finished waiting for stop command to complete for agent process {agentProcessName}");
                        }
                    }
                }
                catch (Exception e)
                {
                    sLogger.Warn(e, $"Exception (suppressed) in stopping agent process {agentProcessName}");
                }

                return true;
            });
        }

        /// <summary>
        /// Makes up to MaxServiceStopAttempts (3) rounds to stop a service. Each round returns
        /// early if the service is already stopped, then asks ServiceHelper to stop it with 30000
        /// as the timeout argument. If that fails, it kills the service's processes by name and
        /// checks whether the service restarts. A round ends the loop with true when no matching
        /// process is left. If all three rounds still find a process, the method returns false.
        /// </summary>
        private async Task<bool> StopAgentServiceEx(string serviceName, string serviceExePath)
        {
            bool result = false;

            // Without a service name nothing is attempted, so the result is false rather than an
            // exception.
            if (string.IsNullOrEmpty(serviceName))
            {
                sLogger.Error("Cannot stop a service without its name");
                return false;
            }

            sLogger.Info($"StopAgentServiceEx: serviceName = {serviceName}, serviceExePath = {serviceExePath}");

            // Try to stop the service multiple times if the service is marked to restart automatically
            for (int tryCount = 0; tryCount < MaxServiceStopAttempts && !result; tryCount++)
            {
                result = ServiceHelper.CheckServiceState(serviceName, ServiceAPIHelper.ServiceState.Stopped);
                if (result)
                {
                    sLogger.Info($"Service {serviceName} is already stopped");
                    return true;
                }

                Func<Task<bool>> stopAgentDelegate = null;
                // The fallback delegate runs the service executable with "stop". It exists only
                // when an executable path is known; otherwise null is passed and ServiceHelper
                // gets no fallback.
                if (!string.IsNullOrEmpty(serviceExePath))
                {
                    stopAgentDelegate = () => StopAgentProcess(serviceName, serviceExePath, "stop");
                }

                result = await ServiceHelper.StopServiceByNameAsyncEx(serviceName, stopAgentDelegate, 30000);
                sLogger.Info($"StopAgentServiceEx: StopService for service {serviceName} is {result}");

                if (!result)
                {
                    // tryCount starts at zero, so the first failure logs "0/3" and the last logs
                    // "2/3".
                    sLogger.Info($"Attempt to stop agent service {tryCount}/{MaxServiceStopAttempts} failed. Will try to kill the process");
                    // Construct the expected process name from the service executable path
                    var expectedProcessName = Path.GetFileNameWithoutExtension(serviceExePath);
                    
                    // Try to kill the process directly through its name - main service didn't stop
                    var processes = Process.GetProcessesByName(expectedProcessName);
                    // No process under the executable's base name means the service host is gone,
                    // which counts as stopped even though the stop call reported failure.
                    if (processes == null || processes.Length == 0)
                    {
                        sLogger.Info($"No processes with name {expectedProcessName} found. The service {serviceName} is not running.");
                        return true;
                    }
                    
                    // Each process gets up to 60000 ms to exit on its own before it is killed.
                    // With two stuck processes, this loop alone can take about two minutes. The
                    // wait after Kill has no timeout.
                    foreach (var proc in processes)
                    {
                        try
                        {
                            if (!proc.WaitForExit(ProcessExecutionTimeout))
                            {
                                sLogger.Info($"Killing {expectedProcessName}:{proc.Id}...");
                                proc.Kill();
                                proc.WaitForExit(); // Wait till the process is actually terminated!
                            }
                            else
                            {
                                sLogger.Info($"Process: {expectedProcessName}:{proc.Id} exited within timeout period, no need to kill...");
                            }
                        }
                        catch (Exception e)
                        {
                            // A failure on one process is only logged, so the loop goes on to the
                            // next one.
                            sLogger.Warn(e, $"Failed to kill process with name {expectedProcessName}");
                        }
                    }
                    // Wait for a possible automatic restart of the service; none means it is stopped
                    if (!ServiceHelper.WaitServiceStateEx(serviceName, new List<ServiceAPIHelper.ServiceState> 
                    { ServiceAPIHelper.ServiceState.Started, ServiceAPIHelper.ServiceState.PendingRun }, 5000))
                    {
                        // Neither Started nor PendingRun within 5000 means the service did not
                        // restart, so it is treated as stopped.
                        return true;
                    }

                    sLogger.Info($"Noticed service {serviceName} automatic restart");
                    if (tryCount < 2) // no need to log reattempt message in the last iteration
                    {
                        sLogger.Info($"Will try to stop service {serviceName} again...");
                    }

                    // Check if the process exists, if it is not, then the service is stopped
                    processes = Process.GetProcessesByName(expectedProcessName);
                    // A true result here ends the for loop through its !result condition. A false
                    // result starts another round, which rechecks the state and tries to stop the
                    // service again.
                    result = processes == null || processes.Length == 0;
                    if (!result)
                    {
                        sLogger.Warn($"Service {serviceName} process is still running");
                    }
                    else
                    {
                        sLogger.Info($"No processes with name {expectedProcessName} were found. Service {serviceName} seems to be stopped.");
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The helper service is named "&lt;ProductName&gt;.helperservice". Its executable's base
        /// name is the one the kill fallback looks for.
        /// </summary>
        private async Task<bool> StopAgentHelperServiceIfAny()
        {
            return await StopAgentServiceEx($"{DorlaTorProcess.ProductName}.helperservice", Path.Combine(m_context.UpdaterData().InstallationDirectory, $"{DorlaTorProcess.ProductName}{DorlaTorProcess.HelperServiceSuffixWithExtension}"));
        }

        /// <summary>
        /// Setting the start type to Disabled before stopping keeps the service control manager
        /// from starting the service again during the stop. The result of SetServiceConfig is only
        /// logged, and the stop goes ahead whether it worked or not.
        /// </summary>
        private async Task<bool> StopAgentService(bool disableServiceFirst = false)
        {
            var EffectiveServiceName = $"{DorlaTorProcess.ProductName}.service";

            if (disableServiceFirst)
            {
                m_origMainServiceStartType = ServiceHelper.GetServiceStartType(EffectiveServiceName);
                // If the current start type cannot be read, Auto is saved instead.
                // ResumeAgentAsync will then set the service to Auto whatever it was before.
                if(!m_origMainServiceStartType.HasValue)
                {
                    sLogger.Warn($"Failed to retrieve original service start type for {EffectiveServiceName}. Assuming 'Auto'.");
                    m_origMainServiceStartType = ServiceStartType.Auto;
                }

                var srvCfgResult = ServiceHelper.SetServiceConfig(EffectiveServiceName, ServiceType.Win32OwnProcess, ServiceStartType.Disabled, ServiceError.Normal, null, null, null, null, null, null);
                sLogger.Info($"SetServiceConfig for {EffectiveServiceName} to Disabled: {srvCfgResult}");
            }

            return await StopAgentServiceEx(EffectiveServiceName, Path.Combine(m_context.UpdaterData().InstallationDirectory, $"{DorlaTorProcess.ProductName}{DorlaTorProcess.ServiceSuffixWithExtension}"));
        }

        /// <summary>
        /// This value is in milliseconds because it is passed to Process.WaitForExit. It is also
        /// multiplied by ten, to 600000, for the removal commands in UninstallAsync.
        /// </summary>
        private const int ProcessExecutionTimeout = 60 * 1000;
        private const int MaxServiceStopAttempts = 3;

        /// <summary>
        /// Runs synchronously and returns an already completed task. It finds candidates by base
        /// file name, then kills only those whose main module path equals exePath, ignoring case,
        /// so a same-named executable elsewhere is left alone. Any exception for one process,
        /// including reading MainModule, is logged and that process is skipped.
        /// </summary>
        public Task KillProcessesByPathAsync(string exePath)
        {
            var processName = Path.GetFileNameWithoutExtension(exePath);
            Process[] processes;
            try
            {
                processes = Process.GetProcessesByName(processName);
            }
            catch (Exception e)
            {
                sLogger.Warn(e, "Cannot enumerate processes with name " + processName);
                return Task.CompletedTask;
            }

            foreach (var proc in processes)
            {
                try
                {
                    if (proc.HasExited)
                    {
                        sLogger.Info($"Process {processName}:{proc.Id} has already exited, skipping");
                        continue;
                    }

                    if (!proc.MainModule.FileName.Equals(exePath, StringComparison.OrdinalIgnoreCase))
                    {
                        sLogger.Info($"Skipping {processName}:{proc.Id} because is was started from {proc.MainModule.FileName}...");
                        continue;
                    }

                    sLogger.Info($"Killing {processName}:{proc.Id}...");
                    proc.Kill();
                    proc.WaitForExit(ProcessExecutionTimeout);
                }
                catch (Exception e)
                {
                    sLogger.Warn(e, $"Cannot kill {processName}:{proc.Id}, continuing");
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Moves the synchronous kill onto a worker thread so the caller is not blocked.
        /// </summary>
        public async Task KillMainServiceAsync()
        {
            await Task.Run(() => KillAgentService());
        }

        private void KillAgentService()
        {
            sLogger.Info("Killing main agent service service");
            KillProcessesByPathAsync(Path.Combine(m_context.UpdaterData().InstallationDirectory, $"{DorlaTorProcess.ProductName}{DorlaTorProcess.ServiceSuffixWithExtension}"));
        }

        /// <summary>
        /// Each step depends on the previous ones. If the main or helper service cannot be stopped,
        /// a ServiceStopException carrying CanNOTUninstall is thrown and the later steps do not
        /// run.
        /// </summary>
        public async Task StopAllAsync()
        {
            sLogger.Info("Stopping agent UI");
            var uiStopped = await StopAgentProcessByPath(Path.Combine(m_context.UpdaterData().InstallationDirectory, $"{DorlaTorProcess.ProductName}{DorlaTorProcess.UiSuffixWithExtension}"), "/exit");
            sLogger.Info($"UI stopped: {uiStopped}");
            sLogger.Info("Stopping agent service");
            // A failed UI exit request makes this call disable the service before stopping it.
            // That saves the start type for ResumeAgentAsync to restore.
            if (!await StopAgentService(!uiStopped))
            {
                sLogger.Error("Failed to stop agent service.");
                throw new ServiceStopException("Failed to stop agent service", UninstallCheckResult.CanNOTUninstall);
            }

            // UI processes are killed only after the main service has stopped, and only when the
            // /exit request was not reported as successful.
            if (!uiStopped)
            {
                sLogger.Info("Trying to kill UI processes after main service");
                await KillAgentProcess(Path.Combine(m_context.UpdaterData().InstallationDirectory, $"{DorlaTorProcess.ProductName}{DorlaTorProcess.UiSuffixWithExtension}"));
            }

            sLogger.Info("Stopping helper service if any");
            if (!await StopAgentHelperServiceIfAny())
            {
                sLogger.Error("Failed to stop helper service.");
                throw new ServiceStopException("Failed to stop helper service", UninstallCheckResult.CanNOTUninstall);
            }
            sLogger.Info("Killing wg service if any");
            // No stop argument is passed, so StopAgentProcessByPath returns at once and this step
            // only kills processes matching the exact path.
            await StopAndKillAgentProcess(Path.Combine(m_context.UpdaterData().InstallationDirectory, $"{DorlaTorProcess.ProductName}{DorlaTorProcess.WgHostSuffixWithExtension}"));
            sLogger.Info("Killing openvpn if any");
            await StopAndKillAgentProcess(Path.Combine(m_context.UpdaterData().InstallationDirectory, DorlaTorProcess.OpenVpnExeSubPath));
            sLogger.Info("Agent and service stopped");
        }

        /// <summary>
        /// Never throws. A failure to start the UI is only logged, and the returned task is always
        /// already completed. UpdateFailed is checked before UpdateSuccess, so a value with both
        /// flags is logged as a failure.
        /// </summary>
        public Task ResumeAgentAsync(AppStartReasons resumeAgentReason = AppStartReasons.UpdateSuccess, string error = null)
        {
            if (resumeAgentReason.HasFlag(AppStartReasons.UpdateFailed))
            {
                sLogger.Info($"Update failed with message: {error}. Resuming agent");
            }
            else if (resumeAgentReason.HasFlag(AppStartReasons.UpdateSuccess))
            {
                sLogger.Info($"Update succeeded. Resuming agent");
            }
            else
            {
                sLogger.Info($"Unexpected resume reason: {resumeAgentReason}. error: {error}. Resuming agent");
            }

            // Restore original service start type (likely to "Auto")
            if (m_origMainServiceStartType != null)
            {
                // Reapplies the saved start type, for example Auto, with the same service type and
                // error control used when it was set to Disabled.
                var setConfigResult = ServiceHelper.SetServiceConfig($"{DorlaTorProcess.ProductName}.service", ServiceType.Win32OwnProcess, m_origMainServiceStartType.Value, ServiceError.Normal, null, null, null, null, null, null);
                sLogger.Info($"Restoring main service start type to {m_origMainServiceStartType.Value}: {setConfigResult}");
            }

            var uiPath = Path.Combine(m_context.UpdaterData().InstallationDirectory, $"{DorlaTorProcess.ProductName}{DorlaTorProcess.UiSuffixWithExtension}");

            bool result;
            try
            {
                // The UI is started in the current user's session with the resume reason encoded
                // into its command line, so the UI can tell why it was launched.
                result = ProcessExtensions.StartProcessAsCurrentUser(uiPath, AppStartReasonCmdArg.Compose(resumeAgentReason), m_context.UpdaterData().InstallationDirectory, true);
            }
            catch (Exception e)
            {
                sLogger.Warn(e, "Cannot start agent as current user");
                result = false;
            }

            if (result)
            {
                sLogger.Info("Resume completed");
            }
            else
            {
                sLogger.Error("Failed to start an agent after update");
            }

            return Task.CompletedTask;
        }

        public Task ResumeAfterUpdateAsync()
        {
            return ResumeAgentAsync(AppStartReasons.UpdateSuccess, null);
        }

        /// <summary>
        /// For a failed manual update, the reason becomes UpdateFailed | ManualUpdate and is passed
        /// on to ResumeAgentAsync.
        /// </summary>
        public Task ResumeAfterUpdateAsync(string error)
        {
            AppStartReasons reason = AppStartReasons.UpdateFailed;
            if (m_context.UpdaterData().IsManualUpdate)
            {
                reason |= AppStartReasons.ManualUpdate;
            }

            return ResumeAgentAsync(reason, error);
        }

        private async Task KillAgentProcess(string exePath)
        {
            await KillProcessesByPathAsync(exePath);
        }

        /// <summary>
        /// Tries the graceful stop first, then kills whatever is still running from exactly that
        /// path. With a null stopCmdArg only the kill happens.
        /// </summary>
        private async Task StopAndKillAgentProcess(string exePath, string stopCmdArg = null)
        {
            await StopAgentProcessByPath(exePath, stopCmdArg);
            await KillAgentProcess(exePath);
        }

        /// <summary>
        /// Maps the UI's exit code to a result: 0 gives Allowed, 1 gives UserCancelledUninstall,
        /// and any other code gives CanNOTUninstall. A failed start or any exception also gives
        /// CanNOTUninstall. The method blocks until the UI exits, with no timeout, and returns an
        /// already completed task.
        /// </summary>
        public Task<UninstallCheckResult> CheckIfCanUninstallAsync()
        {
            string installDir = m_context.UpdaterData().InstallationDirectory;
            string productName = DorlaTorProcess.ProductName;
            string uiPath = Path.Combine(installDir, productName + DorlaTorProcess.UiSuffixWithExtension);

            // If the installed agent UI is missing or empty, skip the uninstall confirmation
            // prompt and allow the uninstall.
            var uiFile = new FileInfo(uiPath);
            // A missing file or a zero-length file returns Allowed without launching anything, so
            // an uninstall is never blocked by a UI that cannot run.
            if (!uiFile.Exists || uiFile.Length == 0)
            {
                sLogger.Info($"CheckIfCanUninstall: {uiPath} is missing or empty " +
                             $"(Exists={uiFile.Exists}, Length={(uiFile.Exists ? uiFile.Length : 0L)}). " +
                             $"Skipping uninstall code prompt and allowing uninstall (broken install state).");
                return Task.FromResult(UninstallCheckResult.Allowed);
            }

            sLogger.Info("Launching UI to check if user allows uninstall: " + uiPath + " /CheckUninstallAllowed");

            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = uiPath,
                    Arguments = "/CheckUninstallAllowed",
                    UseShellExecute = false,
                    CreateNoWindow = false,
                    WindowStyle = ProcessWindowStyle.Normal,
                };

                using (var process = Process.Start(psi))
                {
                    // Process.Start returns null when no new process was started. That is handled
                    // like a start failure.
                    if (process == null)
                    {
                        sLogger.Warn("CheckIfCanUninstall: failed to start " + uiPath);
                        return Task.FromResult(UninstallCheckResult.CanNOTUninstall);
                    }

                    sLogger.Info($"CheckIfCanUninstall: UI process started, PID={process.Id}");
                    process.WaitForExit();

                    if (process.ExitCode == 0)
                    {
                        sLogger.Info("User confirmed that he can uninstall");
                        return Task.FromResult(UninstallCheckResult.Allowed);
                    }
                    else if (process.ExitCode == 1)
                    {
                        sLogger.Warn($"CheckIfCanUninstall: user cancelled or UI returned exit code {process.ExitCode}. Aborting uninstall.");
                        return Task.FromResult(UninstallCheckResult.UserCancelledUninstall);
                    }
                    else
                    {
                        sLogger.Warn($"CheckIfCanUninstall: UI returned exit code {process.ExitCode}. Aborting uninstall.");
                        return Task.FromResult(UninstallCheckResult.CanNOTUninstall);
                    }
                }
            }
            catch (Exception e)
            {
                sLogger.Warn(e, "CheckIfCanUninstall: failed to start " + uiPath);
                return Task.FromResult(UninstallCheckResult.CanNOTUninstall);
            }
        }

        /// <summary>
        /// Returns false, without starting anything, when no stop argument is given. A false result
        /// therefore does not always mean a stop was tried and failed. With an argument, the result
        /// comes from StopAgentProcess, which is false only when the process did not start.
        /// </summary>
        private async Task<bool> StopAgentProcessByPath(string exePath, string stopCmdArg)
        {
            if (!string.IsNullOrEmpty(stopCmdArg))
            {
                var name = Path.GetFileNameWithoutExtension(exePath);

                sLogger.Info("Stopping agent process. stopCmdArg: " + stopCmdArg + " exePath: " + exePath);

                // Call the stop agent api to stop the driver and app
                bool stopResult = await StopAgentProcess(name, exePath, stopCmdArg);

                sLogger.Info($"Process {exePath} stop result: {stopResult}");
                return stopResult;
            }

            return false;
        }

        /// <summary>
        /// Kills every agent process, then runs the service executable's data removal and
        /// self-uninstall, then deletes the service through sc. None of these results are checked,
        /// and the method always returns true.
        /// </summary>
        public async Task<bool> UninstallAsync()
        {
            var installDir = m_context.UpdaterData().InstallationDirectory;
            var productName = DorlaTorProcess.ProductName;

            var uiPath = Path.Combine(installDir, productName + DorlaTorProcess.UiSuffixWithExtension);
            var servicePath = Path.Combine(installDir, productName + DorlaTorProcess.ServiceSuffixWithExtension);
            var helperService = Path.Combine(installDir, productName + DorlaTorProcess.HelperServiceSuffixWithExtension);
            var openvpnHost = Path.Combine(installDir, productName + DorlaTorProcess.WgHostSuffixWithExtension);

            // Kill UI, agent, helper
            await StopAgentProcessByPath(uiPath, "/exit");
            // Graceful /exit first, then a kill by exact path for any UI instance that ignored it.
            await KillProcessesByPathAsync(uiPath);

            // The service is stopped without disabling it first, so no start type is saved for
            // later restore. The result is ignored.
            await StopAgentService(false);

            // A second pass kills UI instances that are still present after the service stop.
            await KillProcessesByPathAsync(uiPath);

            await KillProcessesByPathAsync(servicePath);

            await KillProcessesByPathAsync(helperService);

            // This path is built from WgHostSuffixWithExtension, so it targets the WG host
            // executable.
            await KillProcessesByPathAsync(openvpnHost);


            // Remove program data
            ProcessExecutionDetails execDetails;
            // "removeData" runs before "stopAndUninstall", with a timeout of 10 × 60000 = 600000.
            // The execution details are overwritten by each call and never read.
            ProcessExtensions.TryExecute(servicePath, new object[] { "removeData" }, out execDetails, null, false, true, null, true, 10 * ProcessExecutionTimeout, 1, false);
            ProcessExtensions.TryExecute(servicePath, new object[] { "stopAndUninstall" }, out execDetails, null, false, true, null, true, 10 * ProcessExecutionTimeout, 1, false);
            // Remove service
            var serviceName = $"{productName}.Service";
            // Deletes the service registration through "cmd.exe /c sc delete" with the same 600000
            // timeout. The service name here is spelled with ".Service".
            ProcessExtensions.TryExecute("cmd.exe", new object[] { "/c", "sc", "delete", serviceName }, out execDetails, null, false, true, null, true, 10 * ProcessExecutionTimeout, 1, false);

            return true;
        }
    }
}
