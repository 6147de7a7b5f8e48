/*
 * Shuts down the agent's UI, services and helper processes before an update, then relaunches the
 * UI afterwards. StopAllAsync drives the shutdown in a fixed order: it stops the UI, the agent
 * service and the helper service, then the wg host and the openvpn process. If either service
 * fails to stop, it throws ProcessingException. Each service goes through
 * StopServiceWithRetryAsync, which can hand ServiceHelper a fallback that runs the service
 * executable with a stop argument. Standalone processes are killed by exact executable path
 * through KillProcessesByPath. Every path is rebuilt from the installation directory, which is
 * read from the settings provider on each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Processing.Errors;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Misc;
using Task = System.Threading.Tasks.Task;
using Contracts;
using Settings;

namespace ServiceControl
{
  public class AgentServiceController : IAgentController
  {
    static AgentServiceController()
    {
      Logger = LogManager.GetCurrentClassLogger();
    }

    /// <summary>
    /// Main Constructor
    /// </summary>
    public AgentServiceController(SettingsProvider settingsProvider)
      : base()
    {
      _settingsProvider = settingsProvider;
    }

    private static Logger Logger;
    private SettingsProvider _settingsProvider;

    /// <summary>
    /// Runs the executable with the given argument on a thread-pool thread. It waits up to 60 s,
    /// and if the process is still running it kills it and waits another 60 s. It returns false
    /// only when Process.Start returns null. Any exception is logged and still yields true, so true
    /// does not prove the target process stopped.
    /// </summary>
    private static async Task<bool> RunStopCommandAsync(string agentProcessName, string agentProcessExePath, string agentProcessStopCommand = "stop")
    {
      bool result = await Task.Run(delegate
          {
            try
            {
              using (var process = System.Diagnostics.Process.Start(agentProcessExePath, agentProcessStopCommand))
              {
                if (process == null)
                {
                  Logger.Error("Failed to start " + agentProcessExePath + " with parameter stop");
                  return false;
                }
                Logger.Info("Waiting for stop command to complete for agent process " + agentProcessName);
                if (!process.WaitForExit(60000))
                {
                  Logger.Info("Waiting for stop command did not complete withing specified time frame, going to kill the process...");
                  process.Kill();
                  process.WaitForExit(60000);
                }
                else
                {
                  Logger.Info("Finished waiting for stop command to complete for agent process " + agentProcessName);
                }
              }
            }
            catch (Exception ex)
            {
              Logger.Warn(ex, "Exception (suppressed) in stopping agent process " + agentProcessName);
            }
            return true;
          });
      return result;
    }

    /// <summary>
    /// Returns false at once for a null or empty name. Otherwise it makes up to three attempts and
    /// returns whether the service ended up stopped. The result is false only when every attempt
    /// leaves the service's processes running.
    /// </summary>
    private async Task<bool> StopServiceWithRetryAsync(string serviceName, string serviceExePath)
    {
      const int StopServiceRetryCount = 3; // total number of attempts
      if (String.IsNullOrEmpty(serviceName))
      {
        Logger.Error("Cannot stop a service without its name");
        return false;
      }
      Logger.Info("StopAgentServiceEx: serviceName = " + serviceName + ", serviceExePath = " + serviceExePath);
      var stopped = false;
      for (var attempt = 0; attempt < StopServiceRetryCount && !stopped; attempt++)
      {
        stopped = ServiceHelper.CheckServiceState(serviceName, ServiceAPIHelper.ServiceState.Stopped);
        if (stopped)
        {
          Logger.Info("Service " + serviceName + " is already stopped");
          break;
        }
        // The stop-command fallback is passed only when an executable path is known; otherwise
        // null goes to the helper. The 30000 ms timeout is handed to StopServiceByNameAsyncEx.
        stopped = await ServiceHelper.StopServiceByNameAsyncEx(serviceName,
          String.IsNullOrEmpty(serviceExePath) ? null : async delegate ()
          {
            return await RunStopCommandAsync(serviceName, serviceExePath, "stop");
          }, 30000);
        Logger.Info($"StopAgentServiceEx: StopService for service {serviceName} is {stopped}");
        if (!stopped)
        {
          // The attempt counter is zero-based, so the log reads 0/3, 1/3 and 2/3.
          Logger.Info($"Attempt to stop agent service {attempt}/{StopServiceRetryCount} failed. Will try to kill the process");
          // The process name is the executable's file name without its extension; for example,
          // C:\App\svc.exe gives svc.
          var processName = Path.GetFileNameWithoutExtension(serviceExePath);
          var processes = System.Diagnostics.Process.GetProcessesByName(processName);
          // No running process with that name is taken as proof that the service is down, which
          // ends the loop with success.
          if (processes == null || processes.Length == 0)
          {
            Logger.Info(
              $"No processes with name {processName} found. The service {serviceName} is not running.");
            stopped = true;
            break;
          }
          foreach (var process in processes)
          {
            try
            {
              // Each process gets up to 60 s to exit on its own before it is killed. The wait
              // after Kill has no limit. A failure on one process is logged, and the loop moves on
              // to the next.
              var exited = process.WaitForExit(60000);
              if (!exited)
              {
                Logger.Info(
                  $"Killing {processName}:{process.Id}...");
                process.Kill();
                process.WaitForExit();
              }
              else
              {
                Logger.Info(
                  $"Process: {processName}:{process.Id} exited within timeout period, no need to kill...");
              }
            }
            catch (Exception ex)
            {
              Logger.Warn(
                ex,
                "Failed to kill process with name " + processName);
            }
          }
          // After the processes are gone, this waits 5 s to see whether the service manager brings
          // the service back. If it does not come back as Running or AutoRestartPending, the stop
          // counts as done.
          var restarted = ServiceHelper.WaitServiceStateEx(serviceName,
            new List<ServiceAPIHelper.ServiceState>
            {
              ServiceAPIHelper.ServiceState.Running,
              ServiceAPIHelper.ServiceState.AutoRestartPending
            }, 5000);
          if (!restarted)
          {
            stopped = true;
            break;
          }
          Logger.Info("Noticed service " + serviceName + " automatic restart");
          if (attempt < StopServiceRetryCount - 1)
          {
            Logger.Info("Will try to stop service " + serviceName + " again...");
          }
          // After a restart, the service is only treated as stopped if no process with the name is
          // left. Otherwise the next attempt runs. After the third attempt, false is returned.
          processes = System.Diagnostics.Process.GetProcessesByName(processName);
          stopped = !(processes != null && processes.Length != 0);
          if (!stopped)
            Logger.Warn("Service " + serviceName + " process is still running");
          else
          {
            Logger.Info(
              $"No processes with name {processName} were found. Service {serviceName} seems to be stopped.");
          }
        }
      }

      return stopped;
    }

    /// <summary>
    /// Kills only the processes started from the agent service executable in the installation
    /// directory. Any failure surfaces as ProcessingException from KillProcessesByPath.
    /// </summary>
    private void KillMainAgentService()
    {
      Logger.Info("Killing main agent service service");

      KillProcessesByPath(
        Path.Combine(_settingsProvider.GetSettings().InstallationDirectory,
          DorlaTorProcess.ProductName + DorlaTorProcess.ServiceSuffixWithExtension));
    }

    public async Task KillMainAgentServiceAsync()
    {
      // Moves the blocking kill, with its waits of up to 60 s per process, off the caller's
      // thread.
      await Task.Run(KillMainAgentService);
    }

    /// <summary>
    /// Finds processes by file name, then kills only those whose main module path equals exePath,
    /// compared ordinally and ignoring case. Same-named processes started from other folders are
    /// skipped. Any exception aborts the remaining processes and is rethrown as
    /// ProcessingException.
    /// </summary>
    public void KillProcessesByPath(string exePath)
    {
      var processName = Path.GetFileNameWithoutExtension(exePath);

      try
      {
        var processes = System.Diagnostics.Process.GetProcessesByName(processName);
        if (processes.Length > 0)
        {
          foreach (var process in processes)
          {
            if (!process.MainModule.FileName.Equals(exePath, StringComparison.OrdinalIgnoreCase))
            {
              Logger.Info(
                $"Skipping {processName}:{process.Id} because is was started from {process.MainModule.FileName}...");
              continue;
            }

            Logger.Info($"Killing {processName}:{process.Id}...");
            process.Kill();
            process.WaitForExit(60000);
          }
        }
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Cannot kill " + processName);
        throw new ProcessingException("Cannot kill " + processName);
      }
    }

    /// <summary>
    /// Relaunches the UI as the current user with the UpdateSucceeded start reason. There is no
    /// await, so this runs synchronously. A failed launch is only logged and is not thrown.
    /// </summary>
    public async Task ResumeAfterUpdateAsync()
    {
      Logger.Info("Update succeeded. Resuming agent");
      if (!ProcessExtensions.StartProcessAsCurrentUser(
              Path.Combine(_settingsProvider.GetSettings().InstallationDirectory,
                DorlaTorProcess.ProductName + DorlaTorProcess.UiSuffixWithExtension),
              AppStartReasonCmdArg.Compose(AppStartReasons.UpdateSucceeded),
              _settingsProvider.GetSettings().InstallationDirectory, true))
        Logger.Error("Failed to start an agent after update");
      else
        Logger.Info("Resume completed");
    }

    /// <summary>
    /// Same relaunch as the other overload, but with the UpdateFailed start reason. The error text
    /// only goes to the log and is not passed to the UI.
    /// </summary>
    public async Task ResumeAfterUpdateAsync(string error)
    {
      Logger.Info("Update failed with message: " + error + ". Resuming agent");
      if (!ProcessExtensions.StartProcessAsCurrentUser(
              Path.Combine(_settingsProvider.GetSettings().InstallationDirectory,
                DorlaTorProcess.ProductName + DorlaTorProcess.UiSuffixWithExtension),
              AppStartReasonCmdArg.Compose(AppStartReasons.UpdateFailed),
              _settingsProvider.GetSettings().InstallationDirectory, true))
        Logger.Error("Failed to start an agent after update");
      else
        Logger.Info("Resume completed");
    }

    /// <summary>
    /// The order matters: the UI goes first, then the agent and helper services, then the wg host
    /// and openvpn.
    /// </summary>
    public async Task StopAllAsync()
    {
      Logger.Info("Stopping agent UI");
      await StopProcessAsync(
              Path.Combine(_settingsProvider.GetSettings().InstallationDirectory,
                DorlaTorProcess.ProductName + DorlaTorProcess.UiSuffixWithExtension), "/exit");
      Logger.Info("Stopping agent service");
      // A throw here skips every later step, so the helper service, wg host and openvpn are left
      // running.
      if (!(await StopAgentServiceAsync()))
      {
        Logger.Error("Failed to stop agent service.");
        throw new ProcessingException("Failed to stop agent service");
      }

      Logger.Info("Stopping helper service if any");
      if (!(await StopHelperServiceAsync()))
      {
        Logger.Error("Failed to stop helper service.");
        throw new ProcessingException("Failed to stop helper service");
      }

      Logger.Info("Killing wg service if any");
      // No stop argument is given, so the wg host and openvpn are only killed by path, with no
      // graceful stop command.
      await StopProcessAsync(
        Path.Combine(_settingsProvider.GetSettings().InstallationDirectory,
          DorlaTorProcess.ProductName + DorlaTorProcess.WgHostSuffixWithExtension));
      Logger.Info("Killing openvpn if any");
      await StopProcessAsync(Path.Combine(_settingsProvider.GetSettings().InstallationDirectory,
          DorlaTorProcess.OpenVpnExeSubPath));
      Logger.Info("Agent and service stopped");
    }

    private async Task<bool> StopHelperServiceAsync()
    {
      // The service name is the product name plus ".helperservice"; the executable path is built
      // the same way with the helper suffix.
      return await StopServiceWithRetryAsync(DorlaTorProcess.ProductName + ".helperservice",
        Path.Combine(_settingsProvider.GetSettings().InstallationDirectory,
          DorlaTorProcess.ProductName + DorlaTorProcess.HelperServiceSuffixWithExtension));
    }

    private async Task<bool> StopAgentServiceAsync()
    {
      return await StopServiceWithRetryAsync(DorlaTorProcess.ProductName + ".service",
        Path.Combine(_settingsProvider.GetSettings().InstallationDirectory,
          DorlaTorProcess.ProductName + DorlaTorProcess.ServiceSuffixWithExtension));
    }

    /// <summary>
    /// When stopCmdArg is given, this first asks the process to exit by running its executable with
    /// that argument. It then always kills whatever still runs from exePath, so a failed kill
    /// throws ProcessingException even after a successful stop command.
    /// </summary>
    private async Task StopProcessAsync(string exePath, string stopCmdArg = null)
    {
      if (!String.IsNullOrEmpty(stopCmdArg))
      {
        var processName = Path.GetFileNameWithoutExtension(exePath);
        Logger.Info("Stopping agent process. stopCmdArg: " + stopCmdArg + " exePath: " + exePath);
        var result = await RunStopCommandAsync(processName, exePath, stopCmdArg);
        Logger.Info($"Process {exePath} stop result: {result}");
      }

      KillProcessesByPath(exePath);
    }
  }
}
