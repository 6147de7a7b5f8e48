/*
 * Replaces an installed app's files with copies from the running executable's directory, and can
 * also delete the installation. SubmitBatchAsync first opens every target file for exclusive
 * writing and its source for shared reading, killing locking processes that live inside the
 * installation directory, and keeps the stream pairs in _fileStreams. DisconnectAsync then deletes
 * outdated libraries, copies each source into its target and deletes each source, so it needs the
 * streams that SubmitBatchAsync left open. ConnectAsync only releases the held streams, and
 * RefreshStatusAsync deletes the installation tree. Deletions go through SetSourceName, which logs
 * failures and swallows them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using ProductUpdates;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using SyncClient;
using Logger = NLog.Logger;

namespace AppFileManager
{
	public class AppFileManager2 : ISyncClient
	{
		static AppFileManager2()
		{
			LOGGER = LogManager.GetCurrentClassLogger();
		}

		private static Logger LOGGER;

		/// <summary>
		/// Pairs opened by SubmitBatchAsync, keyed by the relative file name; while they are held,
		/// other writers are locked out of the targets until DisposeFileStreams runs.
		/// </summary>
		private List<(string file, FileStream dest, FileStream src)> _fileStreams;
		private readonly IProductInfo _app;
		private readonly IProcessKiller _processKiller;
		private string[] outdatedFiles;

		public AppFileManager2(IProductInfo app, IProcessKiller processKiller)
		{
			_fileStreams = new List<(string file, FileStream dest, FileStream src)>();
			// Paths relative to the installation directory that DisconnectAsync deletes before
			// copying, whether or not they exist.
			outdatedFiles = new[]
			{
				"libcrypto-1_1-x64.dll", "libssl-1_1-x64.dll", @"bin\libcrypto-1_1.dll",
				@"bin\libcrypto-3-x64.dll", @"bin\libssl-1_1.dll", @"bin\libssl-3-x64.dll"
			};

			_app = app;
			_processKiller = processKiller;
		}

		/// <summary>
		/// Errors from the removal are logged and swallowed, so the returned task completes
		/// successfully either way.
		/// </summary>
		public Task RefreshStatusAsync()
		{
			LOGGER.Info("Cleaning up files...");
			try
			{
				RemoveFiles(GetInstallationDirectory());
				LOGGER.Info("Files cleanup completed");
			}
			catch (Exception ex)
			{
				LOGGER.Error(ex, "Files cleanup failed. Continuing uninstall");
			}

			return Task.CompletedTask;
		}

		public virtual string GetInstallationDirectory()
		{
			return DorlaTorProcess.GetInstallationDirectory();
		}

		public virtual string ExeDirectory => DorlaTorProcess.ExeDir;

		public virtual int KillTimeoutMs()
		{
			return 3000;
		}

		/// <summary>
		/// An entry is null when a locking process's main module cannot be read.
		/// </summary>
		public virtual IEnumerable<string> GetFileLockingProcessPaths(string file)
		{
			return file
				.GetFileLockingProcesses()
				.Select(lockingProcess => lockingProcess.MainModule?.FileName);
		}

		/// <summary>
		/// Works depth-first: it deletes files, recurses into subdirectories, and only then checks
		/// the folder, so a folder emptied by its children is removed too. Files whose full path
		/// appears in the feature flags are kept, and so are the folders that contain them.
		/// </summary>
		private void RemoveFiles(string path)
		{
			foreach (var file in Directory.GetFiles(path))
			{
				if (_app.FeatureFlags().Contains(file))
				{
					LOGGER.Info($"Skipping '{file}'");
					continue;
				}

				SetSourceName(file);
			}

			foreach (var directory in Directory.EnumerateDirectories(path))
			{
				RemoveFiles(directory);
			}

			var hasEntries = Directory.GetFileSystemEntries(path).Any();
			if (!hasEntries)
			{
				try
				{
					LOGGER.Info($"Deleting empty folder '{path}'");
					Directory.Delete(path);
				}
				catch (Exception e)
				{
					LOGGER.Error(e, $"Cannot delete folder '{path}'");
				}
			}
		}

		public async Task SubmitBatchAsync(string[] files)
		{
			LOGGER.Info("Locking app files for update...");
			try
			{
				foreach (var afile in files)
				{
					var destPath = Path.Combine(_app.UpdaterParams().InstallationDirectory, afile);
					var destDir = Path.GetDirectoryName(destPath);

					if (!Directory.Exists(destDir))
					{
						try
						{
							LOGGER.Debug($"Directory '{destDir}' does not exist, creating");
							Directory.CreateDirectory(destDir);
						}
						catch (Exception e)
						{
							LOGGER.Error(e, $"Cannot create dir '{destDir}'");
							throw new UpdateException($"Cannot create dir '{destDir}'");
						}
					}

					var retryDestCount = 0;
					FileStream destFile = null;
					// Allows up to four open attempts: the counter runs 1 to 4 and the throw fires
					// only after the fourth failure; the locking processes are handled between
					// attempts.
					while (true)
					{
						++retryDestCount;
						var destLocked = false;

						try
						{
							LOGGER.Debug($"Locking '{destPath}' for update");
							destFile = File.Open(destPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
						}
						catch (IOException)
						{
							destLocked = true;
						}

						if (!destLocked)
						{
							break;
						}

						if (retryDestCount > 3)
						{
							throw new UpdateException($"Cannot lock '{destPath}' for update");
						}

						LOGGER.Warn($"Cannot lock '{destPath}' for update, finding the locking processess...");

						foreach (var procName in GetFileLockingProcessPaths(destPath))
						{
							try
							{
								// Only processes whose path starts with the installation directory
								// plus one separator are killed. For example, with 'C:\App' a
								// locker at 'C:\AppData\x.exe' is waited on instead. Any error in
								// this block, including one from a null path, becomes an
								// UpdateException.
								if (!procName.StartsWith(_app.UpdaterParams().InstallationDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.InvariantCultureIgnoreCase))
								{
									LOGGER.Warn($"File '{destPath}' is locked by {procName}, skipping because it's not our process...");
									await Task.Delay(KillTimeoutMs());
									continue;
								}

								await _processKiller.TryKill(procName);
							}
							catch (Exception e)
							{
								LOGGER.Warn(e, $"Failed to kill process locking {destPath}");
								throw new UpdateException($"Cannot lock '{destPath}' for update");
							}
						}
					}

					try
					{
						var srcPath = Path.Combine(ExeDirectory, afile);
						LOGGER.Debug($"Locking '{srcPath}' for reading");

						// FileShare.Read lets other readers open the source but blocks writers
						// while it is held.
						var srcFile = File.Open(
							srcPath, FileMode.Open, FileAccess.Read, FileShare.Read
						);

						_fileStreams.Add((afile, destFile, srcFile));
					}
					catch
					{
						LOGGER.Info($"Disposing '{afile}' dest stream");
						// The dest stream is not yet in _fileStreams, so it has to be released
						// here.
						destFile.Dispose();
						throw;
					}
				}

				LOGGER.Info("Locking app files for update completed");
			}
			catch
			{
				LOGGER.Info("Unlocking files due to locking failure");
				foreach (var pair in _fileStreams)
				{
					DisposeFileStreams(pair);
				}

				LOGGER.Info("Deleting files due to locking failure");
				// These paths are combined with ExeDirectory, so it is the source copies that get
				// removed.
				foreach (var afile in files)
				{
					var destPath = Path.Combine(ExeDirectory, afile);
					SetSourceName(destPath);
				}
				throw;
			}
		}

		public Task ConnectAsync()
		{
			LOGGER.Info($"Unlocking files in '{_app.UpdaterParams().InstallationDirectory}'...");

			foreach (var pair in _fileStreams)
			{
				DisposeFileStreams(pair);
			}

			LOGGER.Info("Unlocking files completed");

			return Task.CompletedTask;
		}

		public async Task DisconnectAsync()
		{
			LOGGER.Info($"Removing outdated files in '{_app.UpdaterParams().InstallationDirectory}'");

			foreach (var outdatedFile in outdatedFiles)
			{
				SetSourceName(Path.Combine(_app.UpdaterParams().InstallationDirectory, outdatedFile));
			}

			LOGGER.Info($"Updating app files in '{_app.UpdaterParams().InstallationDirectory}' from '{ExeDirectory}'...");

			var failureOccurred = false;
			// After the first failed copy, later pairs are not copied, but their streams are still
			// released and their sources deleted; the error surfaces once, at the end.
			foreach (var pair in _fileStreams)
			{
				if (!failureOccurred)
				{
					try
					{
						LOGGER.Info($"Updating '{pair.src.Name}' -> '{pair.dest.Name}'");

						// Truncating first stops a shorter source from leaving old bytes at the
						// end of the target.
						pair.dest.SetLength(0);
						await pair.src.CopyToAsync(pair.dest);
					}
					catch (Exception e)
					{
						LOGGER.Error(e, $"Failure during '{pair.file}' update");
						failureOccurred = true;
					}
				}

				// The name is read before disposal so the source can be deleted once its lock is
				// gone.
				var file = pair.src.Name;
				DisposeFileStreams(pair);
				SetSourceName(file);
			}

			if (failureOccurred)
			{
				throw new Exception("Files update failed, see update.log for details");
			}

			LOGGER.Info("Updating app files completed");
		}

		/// <summary>
		/// Never throws, because failures are only logged; File.Delete does not treat a missing
		/// file as an error.
		/// </summary>
		public void SetSourceName(string file)
		{
			try
			{
				LOGGER.Info($"Deleting '{file}'");
				File.Delete(file);
			}
			catch (Exception e)
			{
				LOGGER.Error(e, $"Cannot delete '{file}'");
			}
		}

		/// <summary>
		/// Each stream is disposed in its own try, so a failing dest stream still lets the src
		/// stream be released.
		/// </summary>
		private void DisposeFileStreams((string file, FileStream dest, FileStream src) pair)
		{
			try
			{
				LOGGER.Info($"Disposing '{pair.file}' dest stream");
				pair.dest.Dispose();
			}
			catch (Exception e)
			{
				LOGGER.Error(e, $"Cannot dispose '{pair.file}' dest stream");
			}

			try
			{
				LOGGER.Info($"Disposing '{pair.file}' src stream");
				pair.src.Dispose();
			}
			catch (Exception e)
			{
				LOGGER.Error(e, $"Cannot dispose '{pair.file}' src stream");
			}
		}
	}
}
