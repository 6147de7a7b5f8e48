/*
 * Turns an on/off anti-tampering flag into calls to the self-protection service's Start or Stop,
 * run in the background. SetAntiTampering stores the flag under syncRoot, and ScheduleApply starts
 * an ApplyAsync task. Applies run one at a time behind a single-slot semaphore, and each reads the
 * flag only once it holds that slot. Dispose runs once: it cancels queued applies, waits briefly
 * for the last scheduled one, and then frees the semaphore and token source.
 */
using NLog;
using Zenrora.SelfProtection;

namespace SelfProtectionGate;

public class AntiTamperGate : IDisposable
{
    private static readonly Logger Log = LogManager.GetLogger("selfprotection");
    private readonly ISelfProtectionService selfProtectionService;
    private readonly object syncRoot;
    private readonly SemaphoreSlim applyLock;
    private readonly CancellationTokenSource cancellation;
    /// <summary>
    /// Holds only the most recently scheduled apply, and this is the task that Dispose waits on.
    /// </summary>
    private Task pendingApply;
    private bool antiTamperingEnabled;
    /// <summary>
    /// An int rather than a bool so that Interlocked.Exchange can switch it from 0 to 1 exactly
    /// once.
    /// </summary>
    private int disposed;

    public AntiTamperGate(ISelfProtectionService service)
    {
        syncRoot = new object();
        applyLock = new SemaphoreSlim(1, 1);
        cancellation = new CancellationTokenSource();
        pendingApply = Task.CompletedTask;
        selfProtectionService = service;
    }

    public virtual void SetAntiTampering(bool enabled)
    {
        lock (syncRoot)
        {
            antiTamperingEnabled = enabled;
        }

        Log.Info("[SelfProtectionGate] UserProfile.AntiTampering={Enabled}", enabled);
        ScheduleApply();
    }

    protected virtual void ScheduleApply()
    {
        // This check runs without the lock; the recheck under syncRoot makes sure no apply starts
        // after Dispose has read pendingApply.
        if (Volatile.Read(in disposed) != 0)
        {
            return;
        }

        lock (syncRoot)
        {
            if (disposed != 0)
            {
                return;
            }

            // ApplyAsync runs synchronously up to its first incomplete await while syncRoot is
            // still held, and because Monitor is reentrant, GetDesiredState can take the lock
            // again.
            pendingApply = ApplyAsync(cancellation.Token);
        }
    }

    private bool GetDesiredState()
    {
        lock (syncRoot)
        {
            return antiTamperingEnabled;
        }
    }

    private async Task ApplyAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (disposed != 0)
            {
                return;
            }

            await applyLock.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            try
            {
                if (disposed != 0)
                {
                    return;
                }

                // Reads the flag only after the semaphore is held. So if true and then false are
                // set quickly, the queued second apply calls Stop.
                bool desired = GetDesiredState();
                try
                {
                    if (desired)
                    {
                        await selfProtectionService.Start().ConfigureAwait(continueOnCapturedContext: false);
                    }
                    else
                    {
                        await selfProtectionService.Stop().ConfigureAwait(continueOnCapturedContext: false);
                    }
                }
                catch (Exception ex)
                {
                    // Service failures are logged rather than rethrown, so the apply task still
                    // completes normally.
                    Log.Error(ex, "[SelfProtectionGate] failed to apply Desired={Desired}", desired);
                }
            }
            finally
            {
                try
                {
                    // Dispose may already have disposed the semaphore if its 5-second wait ran
                    // out.
                    applyLock.Release();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[SelfProtectionGate] ApplyAsync threw unexpectedly");
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }

        try
        {
            // Applies still waiting on the semaphore throw OperationCanceledException, which
            // ApplyAsync swallows.
            cancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        Task task;
        lock (syncRoot)
        {
            task = pendingApply;
        }

        try
        {
            if (!task.Wait(TimeSpan.FromSeconds(5L)))
            {
                Log.Warn("[SelfProtectionGate] timed out waiting for in-flight ApplyAsync during Dispose");
            }
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "[SelfProtectionGate] in-flight ApplyAsync faulted during Dispose drain");
        }

        applyLock.Dispose();
        cancellation.Dispose();
    }
}
