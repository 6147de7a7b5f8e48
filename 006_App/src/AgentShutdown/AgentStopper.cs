/*
 * Stops an installed product's processes and Windows services so an update can run, and relaunches
 * its UI afterwards. StopAgentAndServiceAsync sets the order: it asks the UI to quit with "/exit",
 * then stops the main service, then the helper service, then kills two more executables. Service
 * stops go through StopServiceAsync, which retries up to three times, can pass the service's own
 * executable run with "stop" as an extra stop step, and kills processes by name when that fails.
 * Every path is built from the install context's installation directory, which is read again on
 * each call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Misc;
using static DorlaTor.Core.Misc.ServiceAPIHelper;

namespace AgentShutdown
{
    public class AgentStopper : AgentControllerBase
    {
        private static readonly Logger Logger;
        /// <summary>
        /// Only used to read the installation directory through GetConfiguration; every executable
        /// path and the UI's working directory are built from it.
        /// </summary>
        private InstallContext _installContext;

        static AgentStopper()
        {
            Logger = LogManager.GetCurrentClassLogger();
        }

        public AgentStopper(InstallContext installContext)
        {
            _installContext = installContext;
        }

        /// <summary>
        /// Runs the executable with the argument on a thread-pool thread, waits up to 60 s, then
        /// kills it and waits up to 60 s more. Returns false only when Process.Start gives null.
        /// Exceptions are logged and swallowed and the result is still true, so true means the
        /// attempt finished, not that the agent stopped.
        /// </summary>
        private static Task<bool> RunStopCommandAsync(string agentProcessName, string agentProcessExePath, string agentProcessStopCommand = "stop")
        {
            return Task.Run(() =>
            {
                try
                {
                    using (var process = Process.Start(agentProcessExePath, agentProcessStopCommand))
                    {
                        if (process == null)
                        {
                            Logger.Error("Failed to start " + agentProcessExePath + " with parameter stop");
                            return false;
                        }

                        Logger.Info(
                            "Waiting for stop command to complete for agent process " + agentProcessName);
                        //Wait up 60 secs for the graceful exit of the stop process
                        if (!process.WaitForExit(60000))
                        {
                            Logger.Info("Waiting for stop command did not complete withing specified time frame, going to kill the process...");
                            process.Kill();
                            // Kill does not wait for the process to end, so this wait keeps the
                            // method from returning while the stop process may still be alive.
                            process.WaitForExit(60000); //This should wait till the process gets killed.
                        }
                        else
                        {
                            Logger.Info(
                                "Finished waiting for stop command to complete for agent process " + agentProcessName);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "Exception (suppressed) in stopping agent process " + agentProcessName);
                }

                return true;
            });
        }


        /// <summary>
        /// Tries up to three rounds to bring the service to Stopped and returns whether it did. A
        /// round ends early when the service is already stopped. Some cases return true without the
        /// service stopping: no process matches the executable name, or the service is not seen
        /// back in Running or RunningRestart within 5 s after the kills.
        /// </summary>
        private async Task<bool> StopServiceAsync(string serviceName, string serviceExePath)
        {
            // An empty name gives false, which StopAgentAndServiceAsync turns into an
            // AgentStopException.
            if (string.IsNullOrEmpty(serviceName))
            {
                Logger.Error("Cannot stop a service without its name");
                return false;
            }

            Logger.Info($"StopAgentServiceEx: serviceName = {serviceName}, serviceExePath = {serviceExePath}");
            var attempts = 0;
            var agentServiceStoppped = false;
            do
            {
                //serviceExePath can be null if not needed. In this case the options is to simple stop the service
                agentServiceStoppped = ServiceHelper.CheckServiceState(serviceName, ServiceState.Stopped);
                if (agentServiceStoppped)
                {
                    Logger.Info($"Service {serviceName} is already stopped");
                    break;
                }

                // The stop delegate is only passed when an executable path exists. The cast gives
                // the conditional a shared type, since a lambda and null have none of their own.
                agentServiceStoppped = await ServiceHelper.StopServiceByNameAsyncEx(serviceName , !string.IsNullOrEmpty(serviceExePath) ? () => RunStopCommandAsync(serviceName , serviceExePath , "stop" ) : (Func<Task<bool>>)null, 30000);
                Logger.Info($"StopAgentServiceEx: StopService for service {serviceName} is {agentServiceStoppped}");
                if (!agentServiceStoppped)
                {
                    //Main agent service failed to stop
                    //1. Attempt to kill the process
                    Logger.Info($"Attempt to stop agent service {attempts}/{3} failed. Will try to kill the process");
                    var executableName = Path.GetFileNameWithoutExtension(serviceExePath);
                    // Matches by file name only, so same-named processes from any folder are
                    // included here, unlike in KillProcessesByPath.
                    var processes = Process.GetProcessesByName(executableName);
                    if (processes == null || processes.Length == 0)
                    {
                        Logger.Info(
                            $"No processes with name {executableName} found. The service {serviceName} is not running.");
                        return true;
                    }

                    foreach (var process in processes)
                    {
                        try
                        {
                            // Each process first gets up to 60 s to exit by itself. Processes are
                            // handled one after another, so three stuck processes can take about
                            // three minutes before the kills finish.
                            if (!process.WaitForExit(60000))
                            {
                                Logger.Info($"Killing {executableName}:{process.Id}...");
                                process.Kill();
                                //All killed processes must be dead before we start the update
                                process.WaitForExit();
                            }
                            else
                            {
                                Logger.Info(
                                    $"Process: {executableName}:{process.Id} exited within timeout period, no need to kill...");
                                //The process exited within timeout, cool nothing to do
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure on one process is logged and the loop moves on to the
                            // others.
                            Logger.Warn(ex, $"Failed to kill process with name {executableName}");
                        }
                    }

                    //2. After the process is killed, the service will attempt a restart
                    //Allow up to 5 secs to restart the processs

                    if (!ServiceHelper.WaitServiceStateEx(serviceName , new List<ServiceState>(){ ServiceState.RunningRestart , ServiceState.Running} , 5000))
                    {
                        return true;
                    }
                    Logger.Info($"Noticed service {serviceName} automatic restart");
                    // Only affects the log. With attempts at 0 or 1 the counter becomes 1 or 2,
                    // which is still below 3, so another round follows if processes remain.
                    if (attempts < 2)
                    {
                        Logger.Info($"Will try to stop service {serviceName} again...");
                    }

                    processes = Process.GetProcessesByName(executableName);
                    // The round's result is whether any process with the executable's name is
                    // still alive.
                    agentServiceStoppped = processes == null || processes.Length == 0;
                    if (!agentServiceStoppped)
                    {
                        Logger.Warn($"Service {serviceName} process is still running");
                    }
                    else
                    {
                        Logger.Info(
                            $"No processes with name {executableName} were found. Service {serviceName} seems to be stopped.");
                    }
                }
                ++attempts;
            }
            while (attempts < 3 && !agentServiceStoppped);

            // After the third round this is whatever the last round found.
            return agentServiceStoppped;
        }

        

        /// <summary>
        /// The service name is the product name plus ".helperservice". Its executable sits in the
        /// installation directory.
        /// </summary>
        private async Task<bool> StopHelperServiceAsync()
        {
            //Stop helper service if any
            var stopped = await this.StopServiceAsync(DorlaTorProcess.ProductName + ".helperservice", Path.Combine(_installContext.GetConfiguration().InstallationDirectory,  DorlaTorProcess.ProductName + DorlaTorProcess.HelperServiceSuffixWithExtension));
            return stopped;
        }


        private async Task<bool> StopAgentServiceAsync()
        {
            //Stop service if any
            var stopped = await this.StopServiceAsync(DorlaTorProcess.ProductName + ".service", Path.Combine(_installContext.GetConfiguration().InstallationDirectory,  DorlaTorProcess.ProductName + DorlaTorProcess.ServiceSuffixWithExtension));
            return stopped;
        }

        /// <summary>
        /// Without stopCmdArg nothing is asked to exit and the method goes straight to killing. The
        /// stop command's result is only logged, and the kill by path always runs after it.
        /// </summary>
        private async Task StopProcessAsync(string exePath, string stopCmdArg = null)
        {

            if (!string.IsNullOrEmpty(stopCmdArg))
            {
                var name = Path.GetFileNameWithoutExtension(exePath);
                Logger.Info($"Stopping agent process. stopCmdArg: {stopCmdArg} exePath: {exePath}");
                var stopped = await RunStopCommandAsync(name, exePath, stopCmdArg);
                Logger.Info($"Process {exePath} stop result: {stopped}");
            }

            //Kill the rest, if any by process name
            await this.KillProcessesByPath(exePath);
        }



        /// <summary>
        /// Finds processes by file name, then kills only those whose main module path equals
        /// exePath, ignoring case, so copies started from other folders keep running. Any
        /// exception, including one from reading MainModule, ends the whole loop and becomes an
        /// AgentStopException. Runs synchronously and returns an already completed task.
        /// </summary>
        public Task KillProcessesByPath(string exePath)
        {
            var name = Path.GetFileNameWithoutExtension(exePath);
            try
            {
                var processes = Process.GetProcessesByName(name);
                if (processes != null && processes.Length > 0)
                {
                    foreach (var process in processes)
                    {
                        if (process.MainModule.FileName.Equals(exePath, StringComparison.OrdinalIgnoreCase))
                        {
                            Logger.Info($"Killing {name}:{process.Id}...");
                            process.Kill();
                            process.WaitForExit(60000);
                        }
                        else
                        {
                            Logger.Info($"Skipping {name}:{process.Id} because is was started from {process.MainModule.FileName}...");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Cannot kill " + name);
                throw new AgentStopException($"Cannot kill {name}");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Starts the UI from the installation directory as the current user, with the
        /// RemoteUiRequest start reason on its command line. A failed start is only logged and is
        /// never thrown.
        /// </summary>
        public Task ResumeAfterUpdate()
        {
            Logger.Info("Update succeeded. Resuming agent");
            var startedOk = ProcessExtensions.StartProcessAsCurrentUser(Path.Combine(_installContext.GetConfiguration().InstallationDirectory, DorlaTorProcess.ProductName + DorlaTorProcess.UiSuffixWithExtension), AppStartReasonCmdArg.Compose(AppStartReasons.RemoteUiRequest), _installContext.GetConfiguration().InstallationDirectory, true);
            if (!startedOk)
            {
                Logger.Error("Failed to start an agent after update");
            }
            else
            {
                Logger.Info("Resume completed");
            }
            return Task.CompletedTask;
        }


        /// <summary>
        /// Same relaunch as the other overload, but with the UpdateError start reason. The message
        /// is only written to the log.
        /// </summary>
        public Task ResumeAfterUpdate(string msg)
        {
            Logger.Info("Update failed with message: " + msg + ". Resuming agent");
            var startedOk = ProcessExtensions.StartProcessAsCurrentUser(
                Path.Combine(_installContext.GetConfiguration().InstallationDirectory,  DorlaTorProcess.ProductName + DorlaTorProcess.UiSuffixWithExtension), AppStartReasonCmdArg.Compose(AppStartReasons.UpdateError),
                _installContext.GetConfiguration().InstallationDirectory,
                true);
            if (!startedOk)
            {
                Logger.Error("Failed to start an agent after update");
            }
            else
            {
                Logger.Info("Resume completed");
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Each step runs after the one before it. A failed main or helper service stop throws
        /// AgentStopException and skips every step after it. The last two steps pass no stop
        /// argument, so their processes are killed by path without being asked to exit.
        /// </summary>
        public async Task StopAgentAndServiceAsync()
        {
            Logger.Info("Stopping agent UI");
            await StopProcessAsync(Path.Combine(_installContext.GetConfiguration().InstallationDirectory, DorlaTorProcess.ProductName + DorlaTorProcess.UiSuffixWithExtension) , "/exit");

            Logger.Info("Stopping agent service");
            var stopped = await StopAgentServiceAsync();
            if (!stopped)
            {
                Logger.Error("Failed to stop agent service.");
                throw new AgentStopException("Failed to stop agent service");
            }


            Logger.Info("Stopping helper service if any");
            stopped = await StopHelperServiceAsync();
            if (!stopped)
            {
                Logger.Error("Failed to stop helper service.");
                throw new AgentStopException("Failed to stop helper service");
            }


            Logger.Info("Killing wg service if any");
            await StopProcessAsync(Path.Combine(_installContext.GetConfiguration().InstallationDirectory, DorlaTorProcess.ProductName + DorlaTorProcess.WgHostSuffixWithExtension));

            Logger.Info("Killing openvpn if any");
            await StopProcessAsync(Path.Combine(_installContext.GetConfiguration().InstallationDirectory, DorlaTorProcess.OpenVpnExeSubPath));

            Logger.Info("Agent and service stopped");
        }

        public async Task KillMainServiceAsync()
        {
            // An AgentStopException from KillProcessesByPath ends up in the awaited task and is
            // rethrown to the caller.
            await Task.Run(new Action(KillMainService));
        }

        void KillMainService()
        {
            Logger.Info("Killing main agent service service");
            // The returned task is not awaited, but KillProcessesByPath finishes its kills before
            // returning. An exception from it therefore reaches this method directly.
            this.KillProcessesByPath(Path.Combine(_installContext.GetConfiguration().InstallationDirectory, DorlaTorProcess.ProductName + DorlaTorProcess.ServiceSuffixWithExtension));
        }
    }
}
