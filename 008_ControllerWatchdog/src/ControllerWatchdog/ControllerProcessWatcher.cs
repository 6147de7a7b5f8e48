/*
 * Watches client processes and runs one shutdown callback the first time a watched process exits,
 * or when a client's process cannot be watched. WatchClient opens the process under syncRoot and
 * records it in both a list and a pid set. A process that is already gone, or any error while
 * opening it, triggers shutdown at once. Exit events from the OS arrive in OnProcessExited and go
 * to TriggerShutdown, where an Interlocked flag limits the callback to one run. After Dispose, new
 * clients are ignored and the callback no longer runs.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace ControllerWatchdog
{
	internal class ControllerProcessWatcher : IDisposable
	{
		public ControllerProcessWatcher(Action onControllerExited)
		{
			this.syncRoot = new object();
			this.watchedProcesses = new List<Process>();
			this.watchedPids = new HashSet<int>();
			this.onControllerExited = onControllerExited;
		}

		/// <summary>
		/// Returns without watching once the watcher is disposed or shutdown has started.
		/// TriggerShutdown is called after the lock is released, so the callback never runs while
		/// syncRoot is held.
		/// </summary>
		public void WatchClient(int processId)
		{
			object lockObject = this.syncRoot;
			bool watchFailed;
			lock (lockObject)
			{
				bool ignoreClient = this.disposed || this.shutdownTriggered != 0;
				if (ignoreClient)
				{
					return;
				}
				watchFailed = !this.TryWatch(processId);
			}
			bool shutdownNeeded = watchFailed;
			if (shutdownNeeded)
			{
				this.TriggerShutdown(processId);
			}
		}

		public void Dispose()
		{
			List<Process> processesToRelease;
			object lockObject = this.syncRoot;
			lock (lockObject)
			{
				bool alreadyDisposed = this.disposed;
				if (alreadyDisposed)
				{
					return;
				}
				this.disposed = true;
				// Copies the list so the handlers can be detached and the processes disposed
				// outside the lock.
				processesToRelease = new List<Process>(this.watchedProcesses);
				this.watchedProcesses.Clear();
				this.watchedPids.Clear();
			}
			foreach (Process process in processesToRelease)
			{
				try
				{
					process.Exited -= this.OnProcessExited;
					process.Dispose();
				}
				catch (Exception ex)
				{
					ControllerProcessWatcher.Log.Warn(ex, "Failed to release a watched controller process");
				}
			}
		}

		/// <summary>
		/// Returns null when no process has this id (GetProcessById throws ArgumentException) or
		/// when it has already exited. The handler is attached before HasExited is read, so an exit
		/// between the two steps still raises Exited; a second trigger from the null return is
		/// absorbed by the flag in TriggerShutdown.
		/// </summary>
		protected virtual Process OpenWatchedProcess(int processId)
		{
			Process process;
			try
			{
				process = Process.GetProcessById(processId);
			}
			catch (ArgumentException)
			{
				return null;
			}
			process.EnableRaisingEvents = true;
			process.Exited += this.OnProcessExited;
			bool hasExited = process.HasExited;
			if (hasExited)
			{
				process.Exited -= this.OnProcessExited;
				process.Dispose();
				return null;
			}
			return process;
		}

		/// <summary>
		/// Reading Id can throw InvalidOperationException once the process data is unavailable; 0
		/// is then used, and the id only appears in the log message.
		/// </summary>
		protected void OnProcessExited(object sender, EventArgs e)
		{
			int exitedProcessId = 0;
			try
			{
				exitedProcessId = ((sender as Process) ?.Id ?? 0);
			}
			catch (InvalidOperationException)
			{
				exitedProcessId = 0;
			}
			this.TriggerShutdown(exitedProcessId);
		}

		/// <summary>
		/// Runs under syncRoot from WatchClient. A pid already in the set counts as watched without
		/// being opened again. Any exception counts as failure, so the caller shuts down.
		/// </summary>
		private bool TryWatch(int processId)
		{
			bool result;
			try
			{
				bool alreadyWatched = this.watchedPids.Contains(processId);
				if (alreadyWatched)
				{
					result = true;
				}
				else
				{
					Process process = this.OpenWatchedProcess(processId);
					bool processGone = process == null;
					if (processGone)
					{
						ControllerProcessWatcher.Log.Info(string.Format("Controller process {0} is already gone", processId));
						result = false;
					}
					else
					{
						this.watchedProcesses.Add(process);
						this.watchedPids.Add(processId);
						ControllerProcessWatcher.Log.Info(string.Format("Watching controller process {0}", processId));
						result = true;
					}
				}
			}
			catch (Exception ex)
			{
				ControllerProcessWatcher.Log.Error(ex, string.Format("Failed to watch controller process {0}; shutting down to be safe", processId));
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Exchange sets the flag to 1 and returns the old value, so only the first caller
		/// continues. Later calls do nothing, even when the first call skipped the callback because
		/// the watcher was disposed. Callback exceptions are logged and not rethrown, because this
		/// can run on the thread that raised the exit event.
		/// </summary>
		private void TriggerShutdown(int processId)
		{
			bool alreadyTriggered = Interlocked.Exchange(ref this.shutdownTriggered, 1) != 0;
			if (!alreadyTriggered)
			{
				bool notDisposed = !this.disposed;
				if (notDisposed)
				{
					ControllerProcessWatcher.Log.Info(string.Format("Controller process {0} exited; shutting the tunnel host down", processId));
					try
					{
						Action callback = this.onControllerExited;
						if (callback != null)
						{
							callback();
						}
					}
					catch (Exception ex)
					{
						ControllerProcessWatcher.Log.Error(ex, "Shutdown after controller exit failed");
					}
				}
			}
		}

		private static readonly Logger Log = LogManager.GetCurrentClassLogger();

		private readonly Action onControllerExited;

		private readonly object syncRoot;

		private readonly List<Process> watchedProcesses;

		private readonly HashSet<int> watchedPids;

		/// <summary>
		/// Is an int rather than a bool because Interlocked.Exchange is used on it; 0 means not
		/// triggered and 1 means triggered, and it is never reset.
		/// </summary>
		private int shutdownTriggered;

		/// <summary>
		/// Is volatile because TriggerShutdown reads it without taking syncRoot.
		/// </summary>
		private volatile bool disposed;
	}
}
