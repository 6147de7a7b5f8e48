/*
 * Runs keyed asynchronous handlers with at most a fixed number running at once.
 * RunWithProgressAsync adds each new key to a map and a FIFO queue under one lock, and starts a
 * worker loop when a slot is free. Each loop takes keys until the queue is empty, then gives its
 * slot back. Every caller gets a task that ends when that key's handler finishes, is cancelled or
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ProgressContracts;

namespace DownloadQueue;

internal class ThrottledDownloader : IProgressRunner
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    private readonly object _queueLock = new object();
    /// <summary>
    /// Holds only keys that are queued but not yet taken by a worker.
    /// </summary>
    private readonly Dictionary<string, ScheduledWork> _keyToScheduledWork;
    private readonly Queue<string> _keyQueue;
    private readonly int _workerCount;
    private int _activeWorkerCount;

    public ThrottledDownloader() : this(10)
    {
    }

    public ThrottledDownloader(int numberOfWorkers)
    {
        _keyToScheduledWork = new Dictionary<string, ScheduledWork>();
        _keyQueue = new Queue<string>();
        _workerCount = numberOfWorkers;
    }

    public Task RunWithProgressAsync(
        string key,
        Func<string, System.Threading.CancellationToken, Task> executeAsync,
        System.Threading.CancellationToken cancellationToken)
    {
        var shouldStartWorker = false;
        ScheduledWork scheduledWork;
        lock (_queueLock)
        {
            // A key is matched only while it waits in the queue; once a worker removes it, a later
            // call with the same key is scheduled again as new work.
            if (_keyToScheduledWork.TryGetValue(key, out var existingWork))
            {
                // Return the existing scheduled work task if the same key was already scheduled.
                return existingWork.GetCompletion().Task;
            }

            scheduledWork = new ScheduledWork(executeAsync, cancellationToken);

            _keyToScheduledWork.Add(key, scheduledWork);

            _keyQueue.Enqueue(key);
            // Example: with 10 workers and 10 active, an eleventh key just waits in the queue for
            // a running loop to pick it up.
            if (_activeWorkerCount < _workerCount)
            {
                _activeWorkerCount++;
                shouldStartWorker = true;
            }
        }

        if (shouldStartWorker)
        {
            // Not awaited: the loop runs on its own and logs its failures rather than returning
            // them to this caller.
            _ = RunWorkerSlotAsync();
        }

        return scheduledWork.GetCompletion().Task;
    }

    private async Task RunWorkerSlotAsync()
    {
        try
        {
            while (true)
            {
                string key;
                ScheduledWork scheduledWork;
                lock (_queueLock)
                {
                    if (_keyQueue.Count == 0)
                    {
                        // The slot is freed under the lock that the enqueue check uses, so a key
                        // added next sees the free slot and starts a new loop rather than waiting
                        // unserved.
                        _activeWorkerCount--;
                        return;
                    }

                    key = _keyQueue.Dequeue();
                    scheduledWork = _keyToScheduledWork[key];
                    _keyToScheduledWork.Remove(key);
                }

                await ExecuteScheduledWorkAsync(key, scheduledWork).ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            lock (_queueLock)
            {
                _activeWorkerCount--;
            }
            Logger.Error(e, "Download queue worker stopped unexpectedly");
        }
    }

    private static async Task ExecuteScheduledWorkAsync(string key, ScheduledWork scheduledWork)
    {
        try
        {
            await scheduledWork.GetHandler()(key, scheduledWork.GetToken()).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (scheduledWork.GetToken().IsCancellationRequested)
        {
            // Once this sets the cancelled state, the TrySetResult in finally does nothing.
            scheduledWork.GetCompletion().TrySetCanceled(scheduledWork.GetToken());
        }
        catch (Exception e)
        {
            // Other failures, including cancellation from a token other than the work's own, are
            // logged, and the caller's task still completes successfully.
            Logger.Error(e, $"Scheduled work failed for {key}");
        }
        finally
        {
            scheduledWork.GetCompletion().TrySetResult();
        }
    }

    private class ScheduledWork
    {
        private readonly Func<string, System.Threading.CancellationToken, Task> _executeAsync;
        private readonly System.Threading.CancellationToken _cancellationToken;
        private readonly TaskCompletionSource _completionSource;

        public ScheduledWork(
            Func<string, System.Threading.CancellationToken, Task> executeAsync,
            System.Threading.CancellationToken cancellationToken)
        {
            _executeAsync = executeAsync;
            _cancellationToken = cancellationToken;
            // Continuations run asynchronously, so a caller's await does not run inline on the
            // worker and delay its next dequeue.
            _completionSource = new TaskCompletionSource(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public Func<string, System.Threading.CancellationToken, Task> GetHandler() => _executeAsync;

        public System.Threading.CancellationToken GetToken() => _cancellationToken;

        public TaskCompletionSource GetCompletion() => _completionSource;
    }
}
