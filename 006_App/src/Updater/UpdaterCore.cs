/*
 * Implements update steps of the partial UpdateRunner, each returning an ErrorCode. UnzipAsync
 * stores the updater parameters as JSON next to the executable. UninstallAsync either hands a
 * REBRAND=1 call to RunRemovalAsync or RunUninstall, or runs the normal or downgrade uninstall,
 * which removes drivers, registry entries, leftovers and shortcuts. Downgrade and rebranding
 * removal take the install lock, record an install-directory breadcrumb and arm a reboot-resume
 * hook with it; both release the lock in a finally block.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using App.UpdateInfo;
using Newtonsoft.Json;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Updater;
using ShortcutReconciliation;
using static DorlaTor.Core.DorlaTorProcess;
using ErrorCode = DorlaTor.Core.Updater.ErrorCode;
using Path = System.IO.Path;

namespace Updater
{
  public partial class UpdateRunner: IUpdateInfoSource
  {
    /// <summary>
    /// Writes the params from installContext to ExeDir as callargs.json, overwriting any earlier
    /// file. A null params result or any exception gives Error.
    /// </summary>
    public async Task<ErrorCode> UnzipAsync()
    {
      log.Info($"Starting unzip");

      try
      {
        var updaterParams = await installContext.GetUpdaterParamsAsync();

        if (updaterParams is null)
          return ErrorCode.Error;

        var callargsJson = JsonConvert.SerializeObject(updaterParams);

        var callargsPath = Path.Combine(ExeDir, "callargs.json");

        File.WriteAllText(callargsPath, callargsJson);
      }
      catch (Exception ex)
      {
        log.Warn(ex, $"Unzip failed due to unknown reason");
        return ErrorCode.Error;
      }

      return ErrorCode.Successful;
    }

    public async Task<ErrorCode> UninstallAsync()
    {
      // The rebranding check comes first, so a REBRAND=1 call made while not rebranding falls
      // through to RunUninstall below.
      if (IsRebranding() && productSettings.GetUpdaterParams().HasCallTypeFlag("REBRAND=1"))
      {
        return await RunRemovalAsync();
      }

      if (productSettings.GetUpdaterParams().HasCallTypeFlag("REBRAND=1"))
      {
        return RunUninstall();
      }

      // A downgrade whose preconditions fail stops here, before logging or taking the lock.
      if (IsDowngrade() && !DowngradePreconditionsMet())
      {
        return ErrorCode.Error;
      }

      // Only the driver and delayed-deletion steps can lower this, and only to Warning; hard
      // failures return Error directly.
      var uninstallResult = ErrorCode.Successful;

      try
      {
        log.Info($"Starting uninstall");

        var workingDir = DorlaTorProcess.GetInstallationDirectory();

        // Stays null unless a legacy downgrade target records its install directory; it is later
        // handed to ArmRebootResumeHook.
        string breadcrumb = null;

        if (IsDowngrade())
        {
          if (!TryAcquireInstallLock())
          {
            log.Warn("Downgrade uninstall: the install lock is held by another install; aborting");
            return await FailWithResultAsync("install already running", "verification");
          }

          // Any non-null code from the preflight ends the uninstall with that code.
          if (await DowngradePreFlight() is { } readCode)
          {
            return readCode;
          }

          if (IsLegacyTarget())
          {
            breadcrumb = EnsureInstallDirectoryRecorded(LegacyProductName.DefaultInstallDirectory);

            if (breadcrumb is null)
              return await FailWithResultAsync("could not write the inst_dir breadcrumb", "verification");
          }
        }

        // On failure during a downgrade this runs the same cleanup as the catch block: remove the
        // boot hook, clear the marker, save a failed "uninstall" outcome.
        if (!await stateStore.CheckForUpdatesAsync(true))
        {
          log.Warn($@"Uninstall failed");

          if (IsDowngrade())
          {
            bootHooks.Remove(GetStateProductName());
            ClearDowngradeMarker(null);
            SaveDowngradeOutcome(false, "uninstall", null);
          }

          return ErrorCode.Error;
        }

        environment.PrepareForRemoval();

        if (!await environment.UninstallDriversAsync())
        {
          log.Warn($@"Uninstall drivers failed");
          uninstallResult = ErrorCode.Warning;
        }

        // True here means files remain for delayed deletion; the uninstall continues with Warning
        // instead of failing.
        if (await installContext.CheckForUpdatesAsync(false))
        {
          log.Warn(@"Some files scheduled for delayed deletion");
          uninstallResult = ErrorCode.Warning;
        }

        await environment.RemoveRegistryEntriesAsync();
        await environment.RemoveLeftoversAsync();

        ShortcutReconciler.RemoveProductShortcuts(workingDir);

        if (IsLegacyTarget()) FinalizeLegacyTarget();

        // Downgrades record reboot state and arm the resume hook; ordinary uninstalls reset the
        // install context state instead.
        if (IsDowngrade())
        {
          MarkDowngradeRebootState(uninstallResult);
          ArmRebootResumeHook(breadcrumb);
          ReportOutcome(uninstallResult);
        }
        else
        {
          installContext.ResetState();
        }
      }
      catch (Exception ex)
      {
        log.Warn(ex, $@"Uninstall failed due to unknown reason");

        if (IsDowngrade())
        {
          bootHooks.Remove(GetStateProductName());
          ClearDowngradeMarker(null);
          SaveDowngradeOutcome(false, "uninstall", null);
        }

        return ErrorCode.Error;
      }
      finally
      {
        // Runs on every exit from the try, including the early returns inside it.
        ReleaseInstallLock();
      }

      return uninstallResult;
    }

    /// <summary>
    /// Rebranding phase B: switches to the legacy product name and takes the install lock. If the
    /// lock is not acquired, it records the failure and returns SoftError.
    /// </summary>
    private async Task<ErrorCode> RunRemovalAsync()
    {
      log.Info("Starting rebranding uninstall (phase B)");
      ApplyLegacyProductName();

      if (!TryAcquireInstallLock())
      {
        log.Warn("Rebranding uninstall: the install lock is held by another install");
        await RecordFailureAsync("install already running");
        return ErrorCode.SoftError;
      }

      var result = ErrorCode.Successful;
      // Set once the legacy service is confirmed marked for delete; after that an exception
      // returns Error without calling AbortWithReasonAsync.
      var finished = false;

      try
      {
        if (DowngradeState.Read(GetStateProductName()) is not null)
        {
          log.Warn("Rebranding uninstall: a rebranding is already in flight; leaving it alone");
          return ErrorCode.Error;
        }

        string legacyDir = null;

        // Nullable result: null means the query failed and aborts. False skips legacy removal but
        // still writes the breadcrumb, state and hook.
        var legacyFound = LegacyServiceExists();

        if (legacyFound is null)
          return await AbortWithReasonAsync("could not query the legacy service");

        if (legacyFound.Value)
        {
          legacyDir = GetLegacyInstallDirectory();

          if (legacyDir is null)
            return await AbortWithReasonAsync("could not resolve a trustworthy legacy install folder");

          // Points the updater params at the legacy folder before the state is read and the legacy
          // uninstall runs.
          productSettings.GetUpdaterParams().InstallationDirectory = legacyDir;

          if (await ReadDowngradeStateAsync() is { } parseCode)
          {
            return parseCode;
          }
        }

        var breadcrumb = EnsureInstallDirectoryRecorded(GetProgramFilesInstallFolder());

        if (breadcrumb is null)
          return await AbortWithReasonAsync("could not write the inst_dir breadcrumb");

        if (legacyFound.Value)
        {
          // The return value is ignored; success is judged only by whether the legacy service is
          // then marked for delete.
          await stateStore.CheckForUpdatesAsync(false);

          if (!await IsLegacyMarkedForDeleteAsync())
            return await AbortWithReasonAsync("the legacy service is still registered after uninstall");

          finished = true;

          await RunCleanupAsync();
        }
        else
        {
          log.Info("Rebranding uninstall: no legacy service registered; nothing to remove");
        }

        SaveRebrandingState(legacyDir);
        ArmRebootResumeHook(breadcrumb);
        // result is never changed from Successful in this method, so every completed run reports
        // Successful.
        ReportOutcome(result);
      }
      catch (Exception ex)
      {
        log.Error(ex, "Rebranding uninstall failed due to an unexpected error");

        return finished ? ErrorCode.Error : await AbortWithReasonAsync("unexpected error");
      }
      finally
      {
        ReleaseInstallLock();
      }

      return result;
    }
  }
}
