/*
 * Prepares and checks a rebranding uninstall, waits for the legacy service to go away, restarts
 * the legacy agent after a failed downgrade, and runs the install itself. The pre-flight returns
 * null to go on, or the result of an abort. The install releases file locks first, saves state if
 * installing or registering throws, and backs up data only after both succeed.
 */
using System;
using System.Threading.Tasks;
using App.UpdateInfo;
using DorlaTor.Core.Updater;

namespace Updater
{
	public partial class UpdateRunner : IUpdateInfoSource
	{
		/// <summary>
		/// If preparing the state store or any probe throws, this aborts; if a probe only returns
		/// false, a permitted reboot still lets it go on.
		/// </summary>
		private async Task<ErrorCode?> RunRebrandPreflightAsync()
		{
			try
			{
				await stateStore.PrepareAsync();
			}
			catch (Exception exception)
			{
				log.Warn(exception, "Rebranding pre-flight: failed to stop the legacy agent");
				return await AbortWithReasonAsync("could not stop the legacy agent");
			}
			bool canLockFiles;
			bool canLockDataRoots;
			bool canUnloadNetfilter;
			try
			{
				canLockFiles = installContext.CanLockFiles(null);
				canLockDataRoots = installContext.CanLockDataRoots(GetProductName());
				canUnloadNetfilter = await environment.CanUnloadNetfilterAsync();
			}
			catch (Exception exception)
			{
				log.Warn(exception, "Rebranding pre-flight: verify probe failed");
				return await AbortWithReasonAsync("verify probe failed");
			}
			log.Info($"Rebranding pre-flight: canLockFiles={canLockFiles}, " + $"canLockDataRoots={canLockDataRoots}, canUnloadNetfilter={canUnloadNetfilter}");
			if (canLockFiles && canLockDataRoots && canUnloadNetfilter)
			{
				return null;
			}
			if (IsRebootAllowed())
			{
				log.Warn("Rebranding pre-flight: a clean uninstall needs a reboot; proceeding (ALLOW_REBOOT)");
				return null;
			}
			return await AbortWithReasonAsync("clean uninstall requires a reboot");
		}

		private async Task<bool> WaitForLegacyServiceGoneAsync()
		{
			// Checks once per second, at waitedMs 0, 1000, ..., 10000, so up to 11 checks over
			// about 10 seconds before giving up.
			for (int waitedMs = 0; ; waitedMs += 1000)
			{
				bool? exists = LegacyServiceExists();
				// A null result counts neither as gone nor as marked, so the loop keeps waiting.
				if (exists == false)
				{
					return true;
				}
				if (exists == true && ReadLegacyDeleteFlag())
				{
					log.Info("Rebranding uninstall: the legacy service is marked for deletion");
					return true;
				}
				if (waitedMs >= 10000)
				{
					return false;
				}
				await Task.Delay(1000);
			}
		}

		private async Task RestartLegacyServiceAfterFailedDowngradeAsync()
		{
			try
			{
				await stateStore.ResumeAgent();
			}
			catch (Exception exception)
			{
				// The error is only logged, so this method does not throw for a failed resume.
				log.Warn(exception, "Failed to start agent after downgrade install");
			}
		}

		private async Task RunInstallerAsync()
		{
			log.Info("Starting update");
			await installContext.ReleaseFileLocksAsync(productSettings.GetUpdaterParams().Files);
			try
			{
				await environment.InstallComponentsAsync();
				await environment.RegisterServicesAsync();
				if (!environment.VpnHostServiceExists())
				{
					log.Warn("The VpnHost service was not created, it will be created on the first connect");
				}
			}
			catch (Exception)
			{
				// State is saved before the original exception is rethrown, and the backup below
				// is skipped.
				await installContext.SaveStateAsync();
				throw;
			}
			await installContext.BackupDataAsync();
		}
	}
}
