using NLog;
using System;
using System.Threading;
using System.Threading.Tasks;
using Agent.Host;

namespace SuspendResume
{
    public class SleepResumeManager
    {
        private static readonly Logger Log;
        private object syncRoot;
        private Task suspendTask;
        private Task resumeTask;
        private int resumeGeneration;
        private CancellationTokenSource resumeCancellationTokenSource;
        /// <summary>
        /// Starts a suspend unless one is already pending, in which case the caller gets a
        /// completed task. Any resume that is still waiting or running is cancelled first, so it
        /// never continues after the machine starts going to sleep.
        /// </summary>
        public Task Suspend(Action suspend)
        {
            lock(this.syncRoot){
                if(this.suspendTask == null){
                    Log.Trace("Scheduling Suspend task.");
                    this.resumeCancellationTokenSource?.Cancel();
                    // Clearing the slot lets the next Resume schedule new work. The old task is
                    // left to finish, and its generation check keeps it from clearing the newer
                    // slot.
                    this.resumeTask = null;
                    Task task = Task.Run(delegate{
                        Log.Trace("Performing Suspend task.");
                        suspend.Invoke();
                    });
                    return this.suspendTask = task;
                }
                Log.Trace("Skipping Suspend task, since one is already running.");
                return Task.CompletedTask;
            }
        }
        /// <summary>
        /// Schedules resume work at most once at a time, and only after a suspend or while
        /// AgentService.IsAgentActive is set. Otherwise the call does nothing.
        /// </summary>
        public void Resume(Func<CancellationToken, Task> resume)
        {
            lock(this.syncRoot){
                if(this.resumeTask != null){
                    Log.Trace("Skipping Resume task, since one is already running.");
                }
                if(this.resumeTask == null){
                    if(this.suspendTask != null || AgentService.IsAgentActive){
                        Log.Trace("Scheduling Resume task.");
                        AgentService.IsAgentActive = false;
                        CancellationTokenSource resumeCancellationTokenSourceLocal = new CancellationTokenSource();
                        this.resumeCancellationTokenSource = resumeCancellationTokenSourceLocal;
                        // A resume task clears resumeTask only while its generation is still the
                        // current one, so an older task finishing late cannot wipe out a newer
                        // resume.
                        int myGeneration = ++this.resumeGeneration;
                        if(this.suspendTask == null){
                            this.resumeTask = Task.Run(async delegate{
                                Log.Trace("Performing Resume task. (suspendTask=null)");
                                try{
                                    await resume(resumeCancellationTokenSourceLocal.Token);
                                }catch(OperationCanceledException){
                                }catch(Exception e){
                                    Log.Error(e, "Exception when resuming from sleep");
                                }finally{
                                    lock(this.syncRoot){
                                        if(this.resumeGeneration == myGeneration){
                                            this.resumeTask = null;
                                        }
                                    }
                                }
                            });
                        } else {
                            // The resume waits for the pending suspend to finish. It is skipped if
                            // the suspend faulted or if a later Suspend cancelled this resume in
                            // the meantime.
                            this.resumeTask = this.suspendTask.ContinueWith(async delegate(Task t){
                                try{
                                    if(t.Exception != null){
                                        Log.Trace(t.Exception, "Suspend task failed with exception, skipping resume");
                                    }else if(resumeCancellationTokenSourceLocal.IsCancellationRequested){
                                        Log.Trace("Resume task execution cancelled by suspend");
                                    } else {
                                        Log.Trace("Performing Resume task.");
                                        try{
                                            await resume(resumeCancellationTokenSourceLocal.Token);
                                        }catch(OperationCanceledException){
                                        }catch(Exception e){
                                            Log.Error(e, "Exception when resuming from sleep");
                                        }
                                    }
                                }finally{
                                    lock(this.syncRoot){
                                        if(this.resumeGeneration == myGeneration){
                                            this.resumeTask = null;
                                        }
                                    }
                                }
                            }).Unwrap();
                        }
                        // The suspend has now been paired with this resume, so the next Suspend
                        // call starts fresh work instead of being skipped.
                        this.suspendTask = null;
                    }
                }
            }
        }
        public SleepResumeManager()
        {
            this.syncRoot = new object();
        }
        static SleepResumeManager()
        {
            Log = LogManager.GetCurrentClassLogger();
        }
    }
}
