using NLog;
using System;
using System.IO;
using System.Security.Principal;
using App.Staging;
using DorlaTor.Core.Updater;
using static App.ShellInterop.ShellComInterfaces;

namespace DowngradeBoot
{
  /// <summary>
  /// Registers a boot-triggered scheduled task, running as LocalSystem, that
  /// resumes an interrupted downgrade after a reboot, and removes it again.
  /// </summary>
  public class BootTaskScheduler : IStagedFileHandler
  {
    /// <summary>
    /// The COM class activated in TaskSchedulerService to reach the scheduler.
    /// </summary>
    internal static readonly Guid TaskSchedulerClsid = new Guid("0F87369F-A4E5-4CFC-BD3E-73E6154572DD");

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>Registration flag that creates the task or updates an existing one.</summary>
    private const int CreateOrUpdate = 6;

    /// <summary>
    /// The task name comes from the version, so Remove with the same version removes this task. Any
    /// failure is logged and reported as false rather than thrown.
    /// </summary>
    public bool TryStage(string version, string executablePath, string arguments)
    {
      var taskName = DowngradeConstants.GetBootTaskName(version);
      try
      {
        var service = TaskSchedulerService;
        var definition = service.OpenChildContainer(0);
        definition.GetDescriptor().Description = "Resumes an interrupted " + version + " downgrade after reboot.";

        var principal = definition.GetChildren();
        // The principal is given as a SID string, so the value does not depend on the system's
        // display language.
        principal.SetIdentifier(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null).Value);
        principal.SetIcon(TaskRunLevel.TASK_LOGON_SERVICE_ACCOUNT);
        principal.SetState(TaskLogonType.TASK_RUNLEVEL_HIGHEST);

        var settings = definition.GetMetadata();
        settings.SetIsReadOnly(false);
        settings.SetIsVisible(false);
        // A boot start while an instance is still running is ignored rather than queued.
        settings.SetMultipleInstances(TaskInstancesPolicy.TASK_INSTANCES_IGNORE_NEW);

        definition.GetItems().Create(TaskTriggerType.TASK_TRIGGER_BOOT);

        var action = (IStringPropertySet) definition.GetSettings().Create(TaskActionType.TASK_ACTION_EXEC);
        action.SetPath(executablePath);
        action.SetComment(arguments);
        action.SetAuthor(Path.GetDirectoryName(executablePath) ?? string.Empty);

        // The task is registered in the root folder; with CreateOrUpdate, staging the same version
        // again replaces the existing task.
        service.FindChild("\\").RegisterTaskDefinition(
          taskName,
          definition,
          CreateOrUpdate,
          null, null,
          TaskRunLevel.TASK_LOGON_SERVICE_ACCOUNT,
          null);

        Logger.Info($"Downgrade boot hook created: task '{taskName}' -> \"{executablePath}\" {arguments}");
        return true;
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Failed to create downgrade boot hook '" + taskName + "'");
        return false;
      }
    }

    public void Remove(string version)
    {
      var taskName = DowngradeConstants.GetBootTaskName(version);
      try
      {
        TaskSchedulerService.FindChild("\\").DeleteTask(taskName, 0);
        Logger.Info("Downgrade boot hook removed: task '" + taskName + "'");
      }
      catch (FileNotFoundException)
      {
        Logger.Trace("Downgrade boot hook not removed: task '" + taskName + "' absent");
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Failed to remove downgrade boot hook '" + taskName + "'");
      }
    }

    /// <summary>Whether the version's task is registered; a failure is logged and reported as false.</summary>
    public bool IsStaged(string version)
    {
      var taskName = DowngradeConstants.GetBootTaskName(version);
      try
      {
        return TaskSchedulerService.FindChild("\\").GetTask(taskName) != null;
      }
      catch (FileNotFoundException)
      {
        return false;
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Failed to look up downgrade boot hook '" + taskName + "'");
        return false;
      }
    }

    /// <summary>
    /// The rescue hook: the updater and the package are copied aside first, so the roll-back still
    /// finds them when the staged ones are cleaned up. A failed copy is logged and stages nothing.
    /// </summary>
    public bool TryStageWithRescueCopies(string version, string updaterPath, string rescueUpdaterPath, string packagePath, string rescuePackagePath, string arguments)
    {
      try
      {
        Directory.CreateDirectory(Path.GetDirectoryName(rescueUpdaterPath));
        File.Copy(updaterPath, rescueUpdaterPath, true);
        Directory.CreateDirectory(Path.GetDirectoryName(rescuePackagePath));
        File.Copy(packagePath, rescuePackagePath, true);
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Failed to copy the roll-back binaries for '" + version + "'");
        return false;
      }

      return TryStage(version, rescueUpdaterPath, arguments);
    }

    private static IComFactory TaskSchedulerService
    {
      get
      {
        // Each access creates a fresh COM instance, and ExecuteCommand is called with all-null
        // arguments before it is returned.
        var service = (IComFactory) Activator.CreateInstance(Type.GetTypeFromCLSID(TaskSchedulerClsid, true));
        service.ExecuteCommand(null, null, null, null);
        return service;
      }
    }
  }
}
