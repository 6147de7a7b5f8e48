/*
 * Runs suspend and resume work so that only one suspend is pending and a resume starts only after
 * it ends. Suspend starts work on the thread pool and cancels any pending resume. OnResume chains
 * the resume onto that suspend task, and does nothing if no suspend is pending. A single lock
 * guards the shared fields.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PowerSuspendResume
{
	public class SuspendResumeScheduler
	{
		private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

		private object syncRoot = new object();

		private Task suspendTask;

		private Task resumeTask;

		private CancellationTokenSource resumeCancellationTokenSource;

		public Task Suspend(Action suspend)
		{
			lock (syncRoot)
			{
				if (suspendTask == null)
				{
					Logger.Trace("Scheduling Suspend task.");
					// A queued resume sees this cancellation and skips its work; a running one
					// gets it through its token.
					resumeCancellationTokenSource?.Cancel();
					resumeTask = null;
					return suspendTask = Task.Run((Action)delegate
					{
						Logger.Trace("Performing Suspend task.");
						suspend();
					});
				}
				Logger.Trace("Skipping Suspend task, since one is already running.");
				return Task.CompletedTask;
			}
		}

		public void OnResume(Func<CancellationToken, Task> resume)
		{
			lock (syncRoot)
			{
				if (resumeTask != null)
				{
					Logger.Trace("Skipping Resume task, since one is already running.");
				}
				if (resumeTask == null && suspendTask != null)
				{
					Logger.Trace("Scheduling Resume task.");
					// The local copy keeps this continuation bound to its own source after a later
					// call replaces the field.
					CancellationTokenSource resumeCancellationTokenSourceLocal = (resumeCancellationTokenSource = new CancellationTokenSource());
					resumeTask = suspendTask.ContinueWith(async delegate(Task t)
					{
						if (t.Exception != null)
						{
							Logger.Trace(t.Exception, "Suspend task failed with exception, skipping resume");
						}
						else if (resumeCancellationTokenSourceLocal.IsCancellationRequested)
						{
							Logger.Trace("Resume task execution cancelled by suspend");
						}
						else
						{
							Logger.Trace("Performing Resume task.");
							try
							{
								// Cancellation is swallowed and other failures are logged, so the
								// continuation never faults.
								await resume(resumeCancellationTokenSourceLocal.Token);
							}
							catch (OperationCanceledException)
							{
							}
							catch (Exception exception)
							{
								Logger.Error(exception, "Exception when resuming from sleep");
							}
						}
					});
					// Clearing this lets the next Suspend start fresh work.
					suspendTask = null;
				}
			}
		}
	}
}
