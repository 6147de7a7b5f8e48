using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using App.ProductInfo;
using App.Sessions;
using App.Startup;
using Exceptions;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Updater;
using SharpCompress.Archives;
using SharpCompress.Common;


namespace Updater
{
	public partial class AppUpdater : IUpdateSession
	{
		private const uint MOVEFILE_DELAY_UNTIL_REBOOT = 4;

		[DllImport("kernel32.dll", EntryPoint = "MoveFileEx", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool MoveFileEx([MarshalAs(UnmanagedType.LPWStr)] string existingFileName, [MarshalAs(UnmanagedType.LPWStr)] string newFileName, UInt32 flags);

		private static Logger Log = LogManager.GetCurrentClassLogger();

		private List<(string, FileStream, FileStream)> _lockedFiles = new List<(string, FileStream, FileStream)>();

		private IProductInfo _productInfo;

		private IAsyncStartupTasks _startupTasks;

		private string[] _outdatedFiles;

		/// <summary>
		/// Registry key holding the completed migration steps.
		/// </summary>
		private static string MigrationsKeyName()
		{
			return DorlaTorProcess.AppKeyName + "\\Migrations";
		}

		/// <summary>
		/// Whether the updater was called for a downgrade.
		/// </summary>
		/// <returns>True when the call type carries the "DOWNGRADE=1" flag.</returns>
		private bool IsDowngrade()
		{
			// Only the exact "DOWNGRADE=1" flag marks a downgrade.
			return _productInfo.GetUpdaterParams().HasCallTypeFlag("DOWNGRADE=1");
		}

		/// <summary>
		/// Whether this downgrade lands on a different product (a target product is set).
		/// </summary>
		/// <returns>True for a downgrade with a target product.</returns>
		private bool IsProductSwap()
		{
			// A product swap is always also a downgrade, so every !IsDowngrade() branch excludes
			// swaps too.
			return IsDowngrade() && _productInfo.GetUpdaterParams().GetCallTypeSetting("TARGET_PRODUCT") != null;
		}

		// Constructors

		public AppUpdater(IProductInfo productInfo, IAsyncStartupTasks startupTasks)
		{
			_productInfo = productInfo;
			_startupTasks = startupTasks;

			_outdatedFiles = [
				"libcrypto-1_1-x64.dll", // OpenSSL
				"libssl-1_1-x64.dll", // OpenSSL
				@"bin\libcrypto-1_1.dll", // OpenSSL
				@"bin\libcrypto-3-x64.dll", // OpenSSL
				@"bin\libssl-1_1.dll", // OpenSSL
				@"bin\libssl-3-x64.dll", // OpenSSL

				"tunnel.dll",
				@"bin\devcon.exe",
				@"bin\osqueryi.exe",
			];
		}

		/// <summary>
		/// With installFolderOnly the recorded installation directory from the updater parameters
		/// is used, with no swap fallback, and the data folders are left alone.
		/// </summary>
		public Task<bool> CheckForUpdatesAsync(bool installFolderOnly = false) {
			bool needRestart = false;
			bool s_needRestart = false;
			Log.Info("Uninstalling files...");

			try
			{
				// Get installation folder
				var installDir = installFolderOnly
					? _productInfo.GetUpdaterParams().InstallationDirectory
					: GetInstallationDirectory();

				// On a product swap with no recorded installation folder, fall back to the updater's own folder
				if (!installFolderOnly && IsProductSwap()
					&& (string.IsNullOrEmpty(installDir) || !Directory.Exists(installDir)))
				{
					installDir = GetUpdaterFolder() ?? installDir;
				}

				if (!string.IsNullOrEmpty(installDir) && Directory.Exists(installDir))
				{
					Log.Info($"Cleaning up installation folder '{installDir}'");
					needRestart |= CleanupFolder(installDir);
				}
			}
			catch (Exception e)
			{
				Log.Error(e, "Installation folder cleanup failed. Continuing uninstall");
			}

			if (installFolderOnly)
			{
				Log.Info("Uninstalling files completed (install folder only)");
				return Task.FromResult(needRestart);
			}

			try
			{
				string progDataDir = DorlaTorProcess.GetProgramDataDirectory();
				// On a downgrade isForceDelete is false, so files are deleted without reboot
				// scheduling, and a folder that cannot be removed is left for the restore.
				s_needRestart |= CleanupFolder(progDataDir, isForceDelete: !IsDowngrade());
			}
			catch (Exception e)
			{
				Log.Error(e, "ProgramData folder cleanup failed. Continuing uninstall");
			}

			try
			{
				string svcAppDataDir = DorlaTorProcess.GetSvcAppDataDirectory();
				s_needRestart |= CleanupFolder(svcAppDataDir, isForceDelete: !IsDowngrade());
			}
			catch (Exception e)
			{
				Log.Error(e, "System profile AppData folder cleanup failed. Continuing uninstall");
			}

			// On a plain downgrade (not a product swap) the per-user context file is kept
			bool keepRoamingTokens = IsDowngrade() && !IsProductSwap();
			foreach (var userRoamDir in GetRoamingRoots(DorlaTorProcess.ProductName))
			{
				try
				{
					if (Directory.Exists(userRoamDir))
					{
						string keepFile = keepRoamingTokens
							? Path.Combine(userRoamDir, "AppContextInfo.json")
							: null;
						s_needRestart |= CleanupFolder(userRoamDir, keepFile, isForceDelete: !IsDowngrade());
					}
				}
				catch (Exception e)
				{
					Log.Error(e, $"Failed to clean up '{userRoamDir}'. Continuing uninstall");
				}
			}

			// Machine-wide collected-logs folder, not cleaned on a downgrade
			if (!IsDowngrade())
			{
				try
				{
					string collectedLogsDir = DorlaTorProcess.GetCollectedLogsDirectory();
					Log.Info($"Cleaning up collected logs folder '{collectedLogsDir}'");
					s_needRestart |= CleanupFolder(collectedLogsDir);

					// Fallback: if files were scheduled for deletion on reboot, schedule the folder itself as well
					if (Directory.Exists(collectedLogsDir))
					{
						s_needRestart |= ScheduleFolderDeletion(collectedLogsDir);
					}
				}
				catch (Exception e)
				{
					Log.Error(e, "Collected logs folder cleanup failed. Continuing uninstall");
				}
			}

			if (needRestart | s_needRestart)
			{
				Log.Warn("Some files were scheduled for delayed deletion on reboot");
			}

			// On a downgrade the data folders scheduled for delayed deletion do not require a restart
			if (!IsDowngrade())
			{
				needRestart |= s_needRestart;
			}

			Log.Info("Uninstalling files completed");
			return Task.FromResult(needRestart);
		}

		/// <summary>
		/// Resolves the product installation folder used by the uninstall.
		/// </summary>
		/// <returns>The recorded installation folder, or null when none is recorded.</returns>
		public virtual string GetInstallationDirectory()
		{
			return DorlaTorProcess.GetInstallationDirectory();
		}

		/// <summary>
		/// When the installation folder is not recorded, clean up the folder hosting the updater itself,
		/// but only if the service binary sits beside the updater binary.
		/// </summary>
		/// <returns>
		/// The folder to clean up, or null when the updater folder does not hold an installation.
		/// </returns>
		public virtual string GetUpdaterFolder()
		{
			string exeDir = DorlaTorProcess.ExeDir;
			// The updater folder counts as an installation only when a file with the service
			// binary's name sits beside it.
			if (string.IsNullOrEmpty(exeDir) ||
				!File.Exists(Path.Combine(exeDir, Path.GetFileName(DorlaTorProcess.ServiceExePath))))
			{
				return null;
			}

			Log.Info($"No installation folder is recorded; cleaning up the updater's own folder '{exeDir}'");
			return exeDir;
		}

		public virtual string GetExtractedUpdateDirectory()
		{
			return DorlaTorProcess.GetExtractedUpdateDirectory();
		}

		public virtual int GetLockRetryDelay()
		{
			return 3000;
		}

		public virtual IEnumerable<string> GetLockingProcessPaths(string path)
		{
			return path.GetFileLockingProcesses().Select(lockingProcess => lockingProcess.MainModule?.FileName);
		}

		/// <summary>
		/// True when every given file under the installation folder can be locked, or is locked only by
		/// processes running from the installation folder.
		/// </summary>
		/// <param name="files">
		/// Relative paths under the installation folder, or an empty array to enumerate the whole
		/// installation folder.
		/// </param>
		/// <returns>True when no foreign process holds a file.</returns>
		public virtual bool CanLockFiles(string[] files)
		{
			// Given files are combined with the installation directory without checking that it
			// exists; only the whole-folder enumeration returns true for a missing folder.
			var installDir = _productInfo.GetUpdaterParams().InstallationDirectory;
			IEnumerable<string> lockCandidates;
			if (files != null && files.Length > 0)
			{
				lockCandidates = files.Select(file => Path.Combine(installDir, file));
			}
			else if (string.IsNullOrEmpty(installDir) || !Directory.Exists(installDir))
			{
				return true;
			}
			else
			{
				lockCandidates = Directory.EnumerateFiles(
					installDir, "*", SearchOption.AllDirectories);
			}

			return CanLockAll(lockCandidates, installDir, installDir, nameof(CanLockFiles));
		}

		/// <summary>
		/// Checks the data roots of a product plus the collected-logs folder.
		/// </summary>
		/// <param name="productName">The product whose data roots are checked.</param>
		/// <returns>True when every candidate can be locked.</returns>
		public bool CanLockDataRoots(string productName)
		{
			// Despite the name, this value is true while every root can be locked; one false
			// result makes the whole answer false.
			bool needRestart = true;
			var candidates = GetDataRoots(productName).Append(DorlaTorProcess.GetCollectedLogsDirectory());
			foreach (var root in candidates)
			{
				needRestart &= CanLockRoot(root);
			}

			return needRestart;
		}

		private bool CanLockRoot(string root)
		{
			if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
			{
				return true;
			}

			IEnumerable<string> files = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories);
			// Data-root lockers are trusted only when they run from the installation folder, not
			// from the data root being probed.
			return CanLockAll(files, root, _productInfo.GetUpdaterParams().InstallationDirectory, nameof(CanLockDataRoots));
		}

		private bool CanLockAll(IEnumerable<string> files, string probedRoot, string ownRoot,
			string caller) {
			try {
				foreach (string file in files) {
					if (File.Exists(file)) {
						try {
							// Opening with FileShare.None fails with IOException when any other
							// handle is open, which is how a lock is detected without changing the
							// file.
							using (File.Open(file, FileMode.Open, FileAccess.Read,
								FileShare.None)) { }
						} catch (IOException) {
							List<string> lockers = GetLockingProcessPaths(file).ToList();
							// An empty locker list counts as foreign. Only a file held exclusively
							// by processes whose module path lies under ownRoot lets the probe
							// continue.
							if (!(lockers.Count > 0 && lockers.All(locker => IsUnderRoot(locker, ownRoot))))
							{
								Log.Warn(
									$"{caller}: '{file}' held by foreign/unknown locker(s): " +
									$"[{string.Join(", ", lockers)}]; reboot needed");
								return false;
							}

							Log.Info(
								$"{caller}: '{file}' locked only by our own process(es); uninstall can proceed");
						}
					}
				}
			} catch (Exception e) {
				Log.Warn(e,
					$"{caller}: failed while probing '{probedRoot}'; treating as reboot-needed");
				return false;
			}

			return true;
		}

		/// <summary>
		/// True when a lock path points inside the given root.
		/// </summary>
		/// <param name="locker">A module path of a lock holder.</param>
		/// <param name="ownRoot">The absolute root to test against.</param>
		/// <returns>True for a path under ownRoot; false otherwise or on a path error.</returns>
		private static bool IsUnderRoot(string locker, string ownRoot)
		{
			if (string.IsNullOrEmpty(locker) || string.IsNullOrEmpty(ownRoot))
			{
				return false;
			}

			try
			{
				// The trailing separator stops a sibling with a shared prefix from matching: with
				// root "C:\App", "C:\AppX\a.exe" fails while "C:\App\a.exe" passes.
				string prefix = Path.GetFullPath(ownRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
				return Path.GetFullPath(locker).StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
			}
			catch (Exception)
			{
				return false;
			}
		}

		private bool ScheduleFolderDeletion(string folder)
		{
			// The last Win32 error must be read right after the P/Invoke call, before anything
			// else (such as logging) can overwrite it; SetLastError = true on the import is what
			// makes it available.
			bool scheduled = MoveFileEx(folder, null, MOVEFILE_DELAY_UNTIL_REBOOT);
			int error = Marshal.GetLastWin32Error();
			if (scheduled)
			{
				Log.Info($"Folder '{folder}' scheduled for delayed deletion on reboot");
				return true;
			}

			Log.Error($"Failed to schedule folder '{folder}' for delayed deletion, error code: {error}");
			return false;
		}

		private bool CleanupFolder(string folder, string keepFile = null, bool isForceDelete = true)
		{
			if (!Directory.Exists(folder))
			{
				return false;
			}

			bool needRestart = false;

			foreach (string file in Directory.GetFiles(folder))
			{
				// Protected names are compared with full file paths, case-insensitively, so
				// entries must be stored as full paths to match.
				if (_productInfo.GetProtectedNames().Contains(file, StringComparer.OrdinalIgnoreCase) ||
					(keepFile != null && file.Equals(keepFile, StringComparison.OrdinalIgnoreCase)))
				{
					Log.Info($"Skipping '{file}'");
					continue;
				}

				if (isForceDelete)
				{
					// This call deletes the file and falls back to reboot deletion; it returns
					// true only when deletion was deferred.
					needRestart |= IsPathLocked(file);
				}
				else
				{
					// Without force, a file that cannot be deleted is logged and left in place,
					// with no reboot scheduling.
					SetProductName(file);
				}
			}

			foreach (string subfolder in Directory.EnumerateDirectories(folder))
			{
				needRestart |= CleanupFolder(subfolder, keepFile, isForceDelete);
			}

			// The folder is removed only when nothing is left in it, so protected or kept files
			// keep their parent folders alive.
			if (!Directory.GetFileSystemEntries(folder).Any())
			{
				try
				{
					Log.Info($"Deleting empty folder '{folder}'");
					Directory.Delete(folder); // remove the directory
				}
				catch (Exception e) when (isForceDelete)
				{
					Log.Warn(e, $"Cannot delete folder '{folder}', scheduling for delayed deletion");
					if (MoveFileEx(folder, null, MOVEFILE_DELAY_UNTIL_REBOOT))
					{
						Log.Info($"Folder '{folder}' scheduled for delayed deletion on reboot");
						needRestart = true;
					}
					else
					{
						Log.Error(
							$"Failed to schedule folder '{folder}' for delayed deletion, error code: {Marshal.GetLastWin32Error()}");
					}
				}
				catch (Exception e)
				{
					Log.Warn(e, $"Cannot delete folder '{folder}'; leaving in place for the downgrade restore");
				}
			}

			return needRestart;
		}

		/// <summary>
		/// Returns true only when the file was scheduled for deletion at reboot; a deleted file and
		/// a failed scheduling both return false.
		/// </summary>
		public bool IsPathLocked(string path)
		{
			try
			{
				Log.Info($"Deleting '{path}'");
				File.Delete(path); // delete the file
				return false;
			}
			catch (Exception e)
			{
				Log.Warn(e, $"Cannot delete '{path}', scheduling for delayed deletion");
				if (MoveFileEx(path, null, MOVEFILE_DELAY_UNTIL_REBOOT))
				{
					Log.Info($"File '{path}' scheduled for delayed deletion on reboot");
					return true;
				}
				else
				{
					Log.Error($"Failed to schedule '{path}' for delayed deletion, error code: {Marshal.GetLastWin32Error()}");
				}

				return false;
			}
		}

		public async Task
			ReleaseFileLocksAsync(string[] files) // locks the app files for replacing during update (e.g. *.exe)
		{
			Log.Info("Locking app files for update...");
			try
			{
				foreach (var file in files)
				{
					var installationDirectory = _productInfo.GetUpdaterParams().InstallationDirectory;
					var installationFilePath = Path.Combine(installationDirectory, file);

					var installationFileDir = Path.GetDirectoryName(installationFilePath);
					if (!Directory.Exists(installationFileDir))
					{
						try
						{
							Log.Warn($"Directory '{installationFileDir}' does not exist, creating");
							Directory.CreateDirectory(installationFileDir);
						}
						catch (Exception ex)
						{
							Log.Error(ex, $"Cannot create dir '{installationFileDir}'");
							throw new ErrorCodeException($"Cannot create dir '{installationFileDir}'", ErrorCode.FileError);
						}
					}

					// Lock the destination file
					FileStream destStream;
					int attempt = 0;
					// Up to four open attempts are made. After each failed one, processes running
					// from the installation folder are handed to _startupTasks, and foreign
					// lockers only add a GetLockRetryDelay() pause each.
					while (true)
					{
						attempt++;
						int failed = 0;
						try
						{
							Log.Trace($"Locking '{installationFilePath}' for update");
							// OpenOrCreate creates an empty file for new entries, so the
							// destination exists and stays held until it is copied or released.
							destStream = File.Open(installationFilePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
							break;
						}
						catch (IOException)
						{
							failed = 1;
						}

						// failed is always 1 when this point is reached, because a successful open
						// breaks out of the loop.
						if (failed != 1)
						{
							continue;
						}

						if (attempt > 3)
						{
							throw new ErrorCodeException(
								$"Cannot lock '{installationFilePath}' for update",
								ErrorCode.FileError);
						}

						Log.Warn($"Cannot lock '{installationFilePath}' for update, finding the locking processess...");
						foreach (var lockingProcessPath in GetLockingProcessPaths(installationFilePath))
						{
							try
							{
								// IsUnderRoot tests with a trailing separator, so a sibling folder
								// sharing the prefix does not count as ours.
								if (!IsUnderRoot(lockingProcessPath, _productInfo.GetUpdaterParams().InstallationDirectory))
								{
									Log.Warn(
										$"File '{installationFilePath}' is locked by {lockingProcessPath}, skipping because it's not our process...");
									await Task.Delay(GetLockRetryDelay());
									continue;
								}

								await _startupTasks.DownloadAsync(lockingProcessPath);
							}
							catch (Exception e)
							{
								Log.Warn(e, $"Failed to kill process locking {installationFilePath}");
								throw new ErrorCodeException($"Cannot lock '{installationFilePath}' for update", ErrorCode.FileError);
							}
						}
					}

					// Lock the source file
					try
					{
						var updateFilePath = Path.Combine(GetExtractedUpdateDirectory(), file);
						Log.Trace($"Locking '{updateFilePath}' for reading");
						FileStream sourceStream = File.Open(updateFilePath, FileMode.Open, FileAccess.Read,
							FileShare.Read);
						// The tuple is only recorded once both streams are open; on a source
						// failure the destination stream is disposed here, since the outer cleanup
						// only walks _lockedFiles.
						_lockedFiles.Add((file, destStream, sourceStream));
					}
					catch
					{
						Log.Info($"Disposing '{file}' dest stream");
						destStream.Dispose();
						throw;
					}
				}

				Log.Info($"Locking app files for update completed");
			}
			catch
			{
				Log.Info($"Unlocking files due to locking failure");
				foreach (var tuple in _lockedFiles)
				{
					ReleaseLock(tuple);
				}

				Log.Info($"Deleting files due to locking failure");
				foreach (var fileName in files)
				{
					string extractedUpdateDirFilePath = Path.Combine(GetExtractedUpdateDirectory(), fileName);
					SetProductName(extractedUpdateDirFilePath);
				}

				throw;
			}
		}

		public Task
			SaveStateAsync() // unlocks the app files after updating
		{
			Log.Info($"Unlocking files in '{_productInfo.GetUpdaterParams().InstallationDirectory}'...");
			foreach (var tuple in _lockedFiles)
			{
				ReleaseLock(tuple);
			}
			Log.Info($"Unlocking files completed");
			return Task.CompletedTask;
		}

		public async Task
			BackupDataAsync() // move/replace the app files from previously loaded ExtractedUpdate folder (using Locks)
		{
			// Archive the existing logs once, before the app files are replaced; a failure never aborts the update
			if (!IsMigrationStepCompleted("unified-logs-archive"))
			{
				try
				{
					if (_productInfo.GetUpdaterParams().CallType !=
						UpdaterCallType.MigrationAppFilesCreate)
					{
						ArchiveLegacyLogs();
					}

					MarkMigrationStepCompleted("unified-logs-archive");
				}
				catch (Exception e)
				{
					Log.Warn(e, "Legacy log archival failed; continuing upgrade");
				}
			}

			Log.Info(
				$"Removing outdated files in '{_productInfo.GetUpdaterParams().InstallationDirectory}'");
			foreach (var file in _outdatedFiles)
			{
				SetProductName(Path.Combine(_productInfo.GetUpdaterParams().InstallationDirectory, file));
			}

			// Remove the leftover file in case we are updating from legacy version, which did not place CLI file in the installation folder
			var cliFilename = $"{DorlaTorProcess.ProductName}.Cli.exe";
			Log.Info($"Removing CLI file from legacy installation: '{cliFilename}'");
			SetProductName(Path.Combine(_productInfo.GetUpdaterParams().InstallationDirectory, cliFilename));

			// Removing the legacy WgHost executable and its dependencies.
			foreach (var legacyWgHostFileName in new[]
			{
				$"{DorlaTorProcess.ProductName}{DorlaTorProcess.WgHostSuffixWithExtension}",
				$"{DorlaTorProcess.ProductName}.WgHost.deps.json"
			})
			{
				Log.Info($"Removing legacy WgHost file from installation: '{legacyWgHostFileName}'");
				SetProductName(Path.Combine(_productInfo.GetUpdaterParams().InstallationDirectory, legacyWgHostFileName));
			}

			Log.Info(
				$"Updating app files in '{_productInfo.GetUpdaterParams().InstallationDirectory}' from '{GetExtractedUpdateDirectory()}'...");

			bool updateFailed = false;

			// When running as another product than the legacy one, the legacy updater binary is not copied
			var isDowngradeToLegacy = !string.Equals(DorlaTorProcess.ProductName, "Zenrora", StringComparison.OrdinalIgnoreCase);

			foreach (var (fileName, destStream, sourceStream) in _lockedFiles)
			{
				// The legacy updater binary is never copied into a non-legacy installation; its
				// placeholder destination and its extracted source are both deleted.
				if (isDowngradeToLegacy &&
					string.Equals(fileName, "Zenrora.Updater.exe", StringComparison.OrdinalIgnoreCase))
				{
					// Record paths before Dispose so we can delete after close
					var destinationFile = destStream.Name;
					var sourceFile = sourceStream.Name;

					ReleaseLock((fileName, destStream, sourceStream));
					SetProductName(destinationFile);
					SetProductName(sourceFile);
					continue;
				}

				// The legacy UI forwarder is never copied
				if (string.Equals(fileName, "Zenrora.LegacyUiForwarder.exe", StringComparison.OrdinalIgnoreCase))
				{
					// Only the destination placeholder is deleted here; the extracted forwarder is
					// left in place for ClearCache, which copies it into the legacy folder.
					var destinationFile = destStream.Name;

					ReleaseLock((fileName, destStream, sourceStream));
					SetProductName(destinationFile);
					continue;
				}

				// once one file update failed, the remaining files are not copied
				if (!updateFailed)
				{
					try
					{
						Log.Info($"Updating '{sourceStream.Name}' -> '{destStream.Name}'");

						// Truncating first keeps a shorter new file from leaving bytes of the old
						// one at its end.
						destStream.SetLength(0);

						await sourceStream.CopyToAsync(destStream);
					}
					catch (Exception e)
					{
						Log.Error(e, $"Failure during '{fileName}' update");
						updateFailed = true;
					}
				}

				// Release the locks and delete the extracted file
				var source = sourceStream.Name;
				ReleaseLock((fileName, destStream, sourceStream));
				SetProductName(source);
			}

			if (updateFailed)
			{
				throw new Exception("Files update failed, see update.log for details");
			}

			Log.Info($"Updating app files completed");
		}

		public void
			ClearCache() // places the legacy updater and its UI forwarder in the legacy install folder
		{
			if (IsLegacyProduct())
			{
				// Already running as the legacy product.
				return;
			}

			try
			{
				string legacyInstallDir = LegacyProductName.DefaultInstallDirectory;
				Directory.CreateDirectory(legacyInstallDir);
				// The running updater binary itself is copied under the legacy updater name;
				// overwrite replaces an earlier copy.
				File.Copy(Environment.ProcessPath, Path.Combine(legacyInstallDir, "Zenrora.Updater.exe"), overwrite: true);

				string forwarderSource = Path.Combine(DorlaTorProcess.GetExtractedUpdateDirectory(), "Zenrora.LegacyUiForwarder.exe");
				if (File.Exists(forwarderSource))
				{
					File.Copy(forwarderSource, Path.Combine(legacyInstallDir, "Zenrora.exe"), overwrite: true);
				}

				Log.Info($"Placed the leftovers in '{legacyInstallDir}'");
			}
			catch (Exception e)
			{
				Log.Error(e, "Failed to place the leftovers in the legacy install folder");
			}
		}

		public void
			ResetState() // removes the files placed in the legacy install folder
		{
			if (IsLegacyProduct())
			{
				// Already running as the legacy product.
				return;
			}

			string legacyInstallDir = LegacyProductName.DefaultInstallDirectory;
			foreach (string leftoverFile in new[] { "Zenrora.Updater.exe", "Zenrora.exe" })
			{
				string leftoverPath = Path.Combine(legacyInstallDir, leftoverFile);
				try
				{
					// Each leftover is deleted separately, so a failure on one does not stop the
					// other.
					if (File.Exists(leftoverPath))
					{
						File.Delete(leftoverPath);
						Log.Info($"Deleted the leftover '{leftoverPath}'");
					}
				}
				catch (Exception e)
				{
					Log.Warn(e, $"Cannot delete the leftover '{leftoverPath}'");
				}
			}

			// Only an empty folder is removed; a folder that still holds other files is left untouched
			try
			{
				// The legacy folder is removed only when empty, so files placed there by anything
				// else keep it.
				if (Directory.Exists(legacyInstallDir) &&
					!Directory.EnumerateFileSystemEntries(legacyInstallDir).Any())
				{
					Directory.Delete(legacyInstallDir);
				}
			}
			catch (Exception e)
			{
				Log.Warn(e, $"Cannot delete the legacy install folder '{legacyInstallDir}'");
			}
		}

		/// <summary>
		/// True when this updater runs as the legacy product itself; detected by product name.
		/// </summary>
		/// <returns>
		/// True for a legacy-product updater.
		/// </returns>
		private static bool IsLegacyProduct()
		{
			return string.Equals(DorlaTorProcess.ProductName, "Zenrora", StringComparison.OrdinalIgnoreCase);
		}

		public void
			SetProductName(string filePath) // removes the "update" files once the files are replaced (e.g. '<InstallationDirectory>\ExtractedUpdate\VPN.exe')
		{
			try
			{
				Log.Info($"Deleting '{filePath}'");
				// Deletion failures are only logged, so callers go on even when a file stays on
				// disk.
				File.Delete(filePath); // delete the file
			}
			catch (Exception e)
			{
				Log.Error(e, $"Cannot delete '{filePath}'");
			}
		}

		/// <summary>
		/// Each stream is disposed in its own try, so a failure on the destination still releases
		/// the source.
		/// </summary>
		private void ReleaseLock((string, FileStream, FileStream) tuple) // release the locks in the beginning of file replacing
		{
			try
			{
				Log.Info($"Disposing '{tuple.Item1}' dest stream");
				tuple.Item2.Dispose();
			}
			catch (Exception e)
			{
				Log.Error(e, $"Cannot dispose '{tuple.Item1}' dest stream");
			}

			try
			{
				Log.Info($"Disposing '{tuple.Item1}' src stream");
				tuple.Item3.Dispose();
			}
			catch (Exception e)
			{
				Log.Error(e, $"Cannot dispose '{tuple.Item1}' src stream");
			}
		}

		public Task<UpdaterParams>
			GetUpdaterParamsAsync() // extracts the zip files, sets the UpdaterParams (returns null if the update files are not available)
		{
			// The installation directory is the updater's own folder and the zip path comes from
			// the incoming parameters.
			var updaterParams = new UpdaterParams()
			{
				CallType = UpdaterCallType.None,
				NewVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
				ProductName = DorlaTorProcess.ProductName,
				ZipFile = _productInfo.GetUpdaterParams().ZipFile,
				InstallationDirectory = DorlaTorProcess.ExeDir
			};

			// A missing archive or an empty extraction both return null instead of throwing.
			if (!File.Exists(updaterParams.ZipFile))
			{
				Log.Error($"Zip file with updates not found");
				return Task.FromResult((UpdaterParams)null);
			}

			var files = ExtractUpdate(updaterParams.ZipFile);
			if (files == null || files.Length == 0)
			{
				Log.Error($"No files found to upgrade after zip extract");
				return Task.FromResult((UpdaterParams)null);
			}

			updaterParams.Files = files;

			return Task.FromResult(updaterParams);
		}

		private string[] ExtractUpdate(string zipFile)
		{
			var extractedUpdateDir = DorlaTorProcess.GetExtractedUpdateDirectory();
			Log.Info($"Unzipping update to {extractedUpdateDir}");
			try
			{
				try
				{
					// The previous extraction is wiped first, so the returned file list matches
					// what is on disk; a missing folder is the only tolerated failure here.
					Directory.Delete(extractedUpdateDir, true);
				}
				catch (DirectoryNotFoundException)
				{
				}

				// Extraction writes full relative paths with overwrite, into a freshly created
				// folder.
				Directory.CreateDirectory(extractedUpdateDir);

				var extractedFiles = new List<string>();
				using (var archive = ArchiveFactory.Open(zipFile))
				{
					var archiveEntries = archive.Entries;
					var entries = archiveEntries.Where(entry => !entry.IsDirectory);
					foreach (var entry in entries)
					{
						Log.Info($"Extracting {entry.Key}...");
						// Archive keys use forward slashes; they are turned into Windows
						// separators so the stored names match how the install paths are combined.
						var entryPath = entry.Key.Replace('/', '\\');
						// Each entry's target is checked before writing, so a key such as
						// "..\x.dll" throws and aborts the whole extraction, which then returns
						// null.
						if (!IsUnderRoot(Path.Combine(extractedUpdateDir, entryPath), extractedUpdateDir))
						{
							throw new InvalidDataException($"Entry '{entry.Key}' points outside '{extractedUpdateDir}'");
						}

						entry.WriteToDirectory(extractedUpdateDir,
							new ExtractionOptions() { ExtractFullPath = true, Overwrite = true });
						extractedFiles.Add(entryPath);
					}
				}

				// Entries come from the non-directory filter, so a trailing backslash should not
				// occur; the filter still keeps folder-like keys out of the list handed to the
				// locking step.
				var files = extractedFiles.Where(file => !file.EndsWith(@"\")).ToArray();
				return files;
			}
			catch (Exception e)
			{
				Log.Error(e, $"Unexpected error during extracting zip");
				return null;
			}
		}

		private static bool IsMigrationStepCompleted(string stepName)
		{
			// The key is checked first so a missing Migrations key reads as "not completed".
			return RegistryManager.DoesKeyExist(MigrationsKeyName()) && RegistryManager.ValueExists(MigrationsKeyName(), stepName);
		}

		private static void MarkMigrationStepCompleted(string stepName)
		{
			// The value is a round-trip UTC timestamp; only its presence is checked, never its
			// content.
			RegistryManager.CreateKeyAndSetValue(
				MigrationsKeyName(),
				stepName,
				DateTime.UtcNow.ToString("o"));
		}

		private void ArchiveLegacyLogs() // archives the service logs and the per-user logs before the update
		{
			// One timestamp is shared by all folders, so the service and per-user archives of one
			// run carry the same suffix.
			var tsSuffix = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
			ArchiveLogsFolder(DorlaTorProcess.GetSvcLogAppDataDirectory(), tsSuffix);

			foreach (var roamingDir in GetRoamingRoots(DorlaTorProcess.ProductName))
			{
				ArchiveLogsFolder(Path.Combine(roamingDir, "Log"), tsSuffix);
			}
		}

		/// <summary>
		/// Moves every entry of a log directory into a timestamped archived_logs_&lt;suffix&gt; subfolder.
		/// A failure on one entry is logged and skipped without aborting the remaining entries.
		/// </summary>
		/// <param name="legacyLogDir">The log directory to archive.</param>
		/// <param name="tsSuffix">The yyyyMMdd_HHmmss timestamp suffix for the archive folder.</param>
		internal void ArchiveLogsFolder(string legacyLogDir, string tsSuffix)
		{
			if (!Directory.Exists(legacyLogDir))
			{
				return;
			}

			// The archive folder sits inside the log folder it archives. It is created lazily, so
			// an empty log folder gets none.
			var archiveDir = Path.Combine(legacyLogDir, $"archived_logs_{tsSuffix}");

			foreach (var entry in Directory.GetFileSystemEntries(legacyLogDir))
			{
				try
				{
					// Creation sits inside the per-entry try, so a failure only skips that entry
					// and is retried for the next one.
					if (!Directory.Exists(archiveDir))
					{
						Directory.CreateDirectory(archiveDir);
					}

					var entryTarget = Path.Combine(archiveDir, Path.GetFileName(entry));
					if (Directory.Exists(entry))
					{
						Directory.Move(entry, entryTarget);
					}
					else
					{
						File.Move(entry, entryTarget);
					}
				}
				catch (Exception ex)
				{
					Log.Warn(ex, $"Cannot archive '{entry}' into '{archiveDir}', skipping");
				}
			}
		}

		public bool IsDataRootLocked(string legacyProductName) // Relocates the data roots from the legacy product into the current product.
		{
			var newProductName = DorlaTorProcess.ProductName;
			Log.Info($"Relocating data roots from '{legacyProductName}' to '{newProductName}'");

			var legacyServiceRootDirName = DorlaTorProcess.GetSvcAppDataDirectory(legacyProductName);

			// Delete the ExtractedUpdate folder of the legacy product, if exists
			SafeDeleteDirectory(Path.Combine(legacyServiceRootDirName, "ExtractedUpdate"));
			// Delete the Updates folder of the legacy product, if exists
			SafeDeleteDirectory(Path.Combine(legacyServiceRootDirName, "Updates"));

			var legacySettingsFileName = DorlaTorProcess.GetSettingsJsonFileName(legacyProductName);
			var success = true;

			// Move each data root and rename its settings files to the new product name
			foreach (var legacyPath in GetDataRoots(legacyProductName).ToList())
			{
				// The new root is a sibling of the legacy root, named after the current product.
				var newPath = Path.Combine(Path.GetDirectoryName(legacyPath)!, newProductName);
				// Only the service root may be merged into an existing target and is searched
				// recursively for settings files.
				bool isServiceRoot = string.Equals(legacyPath, legacyServiceRootDirName, StringComparison.OrdinalIgnoreCase);
				success &= MoveDataRoot(legacyPath, newPath, isServiceRoot);
				success &= RenameSettingsFiles(newPath, legacySettingsFileName, isServiceRoot);
			}

			// The machine-wide collected-logs folder is moved as well
			var legacyLogsDir = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Harmony SASE Logs");
			var currentLogsDir = DorlaTorProcess.GetCollectedLogsDirectory();
			// When the legacy and current log folders resolve to the same path, there is nothing
			// to move.
			if (!string.Equals(legacyLogsDir, currentLogsDir, StringComparison.OrdinalIgnoreCase))
			{
				success &= MoveDataRoot(legacyLogsDir, currentLogsDir, false);
			}

			if (success)
			{
				Log.Info($"Data-root relocation completed");
			}
			else
			{
				// Relocation never throws for a move failure; a partial result only shows as
				// false.
				Log.Error("Data-root relocation incomplete; the agent starts without the data left behind and the user may have to sign in again");
			}

			return success;
		}

		/// <summary>
		/// Moves a legacy data root to its new product location. When the new root already exists,
		/// only the service root is merged into it and discarded; any other root is kept.
		/// </summary>
		/// <param name="legacyRoot">The legacy root folder.</param>
		/// <param name="newRoot">The new product root folder.</param>
		/// <param name="canDiscardDuplicate">True only for the service root.</param>
		/// <returns>True when the data layout refers to the new product.</returns>
		internal static bool MoveDataRoot(string legacyRoot, string newRoot, bool canDiscardDuplicate)
		{
			if (!Directory.Exists(legacyRoot))
			{
				return true;
			}

			// A junction or symlink anywhere on either path is refused outright instead of followed by the move.
			if (PathHasReparsePoint(legacyRoot) || PathHasReparsePoint(newRoot))
			{
				Log.Error($"Data-root relocation: '{legacyRoot}' -> '{newRoot}' refused, a junction or symlink is on the path");
				return false;
			}

			try
			{
				if (Directory.Exists(newRoot))
				{
					// An existing non-service target is left untouched and the legacy data stays
					// behind, which is reported as a failure.
					if (!canDiscardDuplicate)
					{
						Log.Error($"Data-root relocation: '{legacyRoot}' kept, '{newRoot}' already exists in a folder other users can write to");
						return false;
					}

					if (!MergeIntoRoot(legacyRoot, newRoot))
					{
						Log.Error($"Data-root relocation: '{legacyRoot}' kept, it holds a junction or symlink");
						return false;
					}

					// The legacy root is deleted only after a full merge; files already present in
					// the new root keep their newer content, and the legacy copies are discarded.
					Directory.Delete(legacyRoot, true);
				}
				else
				{
					Directory.Move(legacyRoot, newRoot);
				}

				return true;
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
			{
				Log.Error(exception, $"Data-root relocation: '{legacyRoot}' -> '{newRoot}' failed");
				return false;
			}
		}

		/// <summary>
		/// Merges a legacy service root file by file into the new root, touching nothing
		/// that already exists there.
		/// </summary>
		/// <param name="legacyDir">The legacy root.</param>
		/// <param name="newDir">The new service product root.</param>
		/// <returns>True when the legacy copy could be fully absorbed.</returns>
		private static bool MergeIntoRoot(string legacyDir, string newDir)
		{
			Directory.CreateDirectory(newDir);

			bool coverageComplete = true;
			foreach (string file in Directory.EnumerateFiles(legacyDir))
			{
				string target = Path.Combine(newDir, Path.GetFileName(file));
				// Existing files in the new root win; a legacy file with the same name is not
				// moved and is deleted together with the legacy root.
				if (!File.Exists(target))
				{
					File.Move(file, target);
				}
			}

			foreach (string subdir in Directory.EnumerateDirectories(legacyDir))
			{
				string target = Path.Combine(newDir, Path.GetFileName(subdir));
				// A link on either side blocks that subfolder and marks the merge incomplete, so
				// the caller keeps the legacy root.
				bool targetIsLink = Directory.Exists(target) && IsReparsePoint(target);
				if (IsReparsePoint(subdir) || targetIsLink)
				{
					// A linked subfolder is left behind with the legacy root instead of being followed.
					Log.Warn($"Data-root relocation: skipping '{subdir}', a junction or symlink");
					coverageComplete = false;
				}
				else if (Directory.Exists(target))
				{
					coverageComplete &= MergeIntoRoot(subdir, target);
				}
				else
				{
					// A new subfolder is moved whole, which also carries its deeper content.
					Directory.Move(subdir, target);
				}
			}

			return coverageComplete;
		}

		/// <summary>
		/// Deletes a folder, tolerating its absence and a failure that must not abort the relocation.
		/// </summary>
		/// <param name="dir">The folder to delete.</param>
		private static void SafeDeleteDirectory(string dir)
		{
			try
			{
				if (Directory.Exists(dir))
				{
					Directory.Delete(dir, true);
				}
			}
			catch (Exception exception)
			{
				Log.Warn(exception, $"Data-root relocation: failed to clear '{dir}'");
			}
		}

		/// <summary>
		/// True when the entry itself is a reparse point.
		/// </summary>
		/// <param name="path">An existing directory.</param>
		/// <returns>True for a junction or symlink.</returns>
		private static bool IsReparsePoint(string path)
		{
			return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
		}

		/// <summary>
		/// True when any existing component of the path is a reparse point.
		/// </summary>
		/// <param name="path">The absolute root to test.</param>
		/// <returns>True when the path crosses a junction or symlink.</returns>
		private static bool PathHasReparsePoint(string path)
		{
			var current = new DirectoryInfo(path);
			while (current != null)
			{
				// Components that do not exist yet are skipped, so a target that has not been
				// created only has its existing ancestors checked.
				if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
				{
					return true;
				}

				current = current.Parent;
			}

			return false;
		}

		/// <summary>
		/// Renames a legacy product settings file inside a relocated root to the new product file.
		/// </summary>
		/// <param name="newDir">The relocated root folder.</param>
		/// <param name="legacyFileName">The legacy product settings file name.</param>
		/// <param name="recursive">True to search the whole relocated root.</param>
		/// <returns>True when no settings file failed to rename.</returns>
		private static bool RenameSettingsFiles(string newDir, string legacyFileName, bool recursive)
		{
			string newSettingsFileName = DorlaTorProcess.GetSettingsJsonFileName();
			// When the settings file name does not change between products, there is nothing to
			// rename.
			if (!Directory.Exists(newDir) || string.Equals(legacyFileName, newSettingsFileName, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}

			bool success = true;

			// Reparse points are skipped so the rename cannot follow them out of the relocated root.
			var options = new EnumerationOptions
			{
				RecurseSubdirectories = recursive,
				AttributesToSkip = FileAttributes.ReparsePoint
			};

			foreach (string file in Directory.EnumerateFiles(newDir, legacyFileName, options))
			{
				try
				{
					string renamedFile = Path.Combine(Path.GetDirectoryName(file), newSettingsFileName);
					// Overwrite is true, so an existing new-product settings file in the same
					// folder is replaced by the legacy one.
					File.Move(file, renamedFile, true);
				}
				catch (Exception exception)
				{
					Log.Warn(exception, $"Data-root relocation: failed to rename settings file '{file}'");
					success = false;
				}
			}

			return success;
		}

		/// <summary>
		/// The data roots of a product: the ProgramData root, the service AppData root and the per-user
		/// roaming roots.
		/// </summary>
		/// <param name="productName">The product to search for.</param>
		/// <returns>The product data roots.</returns>
		private IEnumerable<string> GetDataRoots(string productName)
		{
			yield return DorlaTorProcess.GetProgramDataDirectory(productName);
			yield return DorlaTorProcess.GetSvcAppDataDirectory(productName);

			foreach (string roamingRoot in GetRoamingRoots(productName))
			{
				yield return roamingRoot;
			}
		}
	}
}
