/*
 * Serialises suspend and resume callbacks so that a suspend runs on the thread pool at most once
 * until a resume consumes it, and a resume waits for that pending suspend to finish. All
 * scheduling state is read and changed under syncRoot, including from inside the background tasks.
 * Suspend cancels any resume in flight, and Resume either chains onto the pending suspend or runs
 * at once when ServiceHost2.IsReady is set.
 */
using NLog;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PowerSuspendResume;

public class SuspendResumeScheduler
{
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    private readonly object syncRoot = new object();

    private Task suspendTask;

    private Task resumeTask;

    /// <summary>
    /// Numbers each scheduled resume, so a finishing resume clears resumeTask only if no newer
    /// resume has replaced it.
    /// </summary>
    private int resumeGeneration;

    private CancellationTokenSource resumeCancellationTokenSource;

    public Task Suspend(Action suspend)
    {
        lock (syncRoot)
        {
            // suspendTask is cleared only by Resume, so repeated Suspend calls before a Resume
            // return a completed task and do not run suspend again.
            if (suspendTask == null)
            {
                logger.Trace("Scheduling Suspend task.");
                // Cancelling signals the running resume, and clearing resumeTask lets the next
                // Resume schedule a fresh one.
                resumeCancellationTokenSource?.Cancel();
                resumeTask = null;
                return suspendTask = Task.Run(delegate
                {
                    logger.Trace("Performing Suspend task.");
                    suspend();
                });
            }

            logger.Trace("Skipping Suspend task, since one is already running.");
            return Task.CompletedTask;
        }
    }

    public void Resume(Func<CancellationToken, Task> resume)
    {
        lock (syncRoot)
        {
            // When a resume is already scheduled, the condition below is false and the call does
            // nothing more.
            if (resumeTask != null)
            {
                logger.Trace("Skipping Resume task, since one is already running.");
            }

            // A resume is scheduled only after a pending suspend or while ServiceHost2.IsReady is
            // true; otherwise the call has no effect.
            if (resumeTask == null && (suspendTask != null || Agent.Host.ServiceHost2.IsReady))
            {
                logger.Trace("Scheduling Resume task.");
                Agent.Host.ServiceHost2.IsReady = false;
                CancellationTokenSource resumeCancellationTokenSourceLocal = new CancellationTokenSource();
                resumeCancellationTokenSource = resumeCancellationTokenSourceLocal;
                int myGeneration = ++resumeGeneration;
                if (suspendTask == null)
                {
                    resumeTask = Task.Run(async delegate
                    {
                        logger.Trace("Performing Resume task. (suspendTask=null)");
                        try
                        {
                            await resume(resumeCancellationTokenSourceLocal.Token);
                        }
                        catch (OperationCanceledException)
                        {
                        }
                        catch (Exception e)
                        {
                            logger.Error(e, "Exception when resuming from sleep");
                        }
                        finally
                        {
                            lock (syncRoot)
                            {
                                if (resumeGeneration == myGeneration)
                                {
                                    resumeTask = null;
                                }
                            }
                        }
                    });
                }
                else
                {
                    // ContinueWith with an async delegate yields Task<Task>; Unwrap makes
                    // resumeTask complete only when the awaited resume itself finishes.
                    resumeTask = suspendTask.ContinueWith(async delegate (Task t)
                     {
                         // A faulted suspend skips the resume, but the generation check below
                         // still runs.
                         if (t.Exception != null)
                         {
                             logger.Trace(t.Exception, "Suspend task failed with exception, skipping resume");
                         }
                         else if (resumeCancellationTokenSourceLocal.IsCancellationRequested)
                         {
                             logger.Trace("Resume task execution cancelled by suspend");
                         }
                         else
                         {
                             logger.Trace("Performing Resume task.");
                             try
                             {
                                 await resume(resumeCancellationTokenSourceLocal.Token);
                             }
                             catch (OperationCanceledException)
                             {
                             }
                             catch (Exception e)
                             {
                                 logger.Error(e, "Exception when resuming from sleep");
                             }
                         }

                         lock (syncRoot)
                         {
                             // Example: resume 1 is cancelled by Suspend, then Resume starts
                             // generation 2; when resume 1 ends it sees 2 ≠ 1 and keeps generation
                             // 2's resumeTask.
                             if (resumeGeneration == myGeneration)
                             {
                                 resumeTask = null;
                             }
                         }
                     }).Unwrap();
                }

                // Marks the suspend as consumed, so the next Suspend call schedules a new one.
                suspendTask = null;
            }
        }
    }
}
