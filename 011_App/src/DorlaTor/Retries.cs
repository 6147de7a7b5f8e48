using System;
using System.Threading;

namespace DorlaTor
{
    /// <summary>
    /// Runs an action again when it throws: the first try and then up to <c>retries</c> more,
    /// waiting <c>delay</c> (if given) between tries.
    /// </summary>
    public static class Retries
    {
        /// <param name="onRetry">Told of each failure that has tries left; returning false stops
        /// retrying and rethrows it.</param>
        /// <param name="onFinalError">Told of the last failure; returning false swallows it. Without
        /// it the last failure is rethrown.</param>
        public static void InvokeWithRetries(Action action, int retries, TimeSpan? delay = null,
            Func<Exception, bool> onRetry = null, Func<Exception, bool> onFinalError = null)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception e)
                {
                    if (attempt >= retries)
                    {
                        if (onFinalError == null || onFinalError(e))
                        {
                            throw;
                        }
                        return;
                    }
                    if (onRetry != null && !onRetry(e))
                    {
                        throw;
                    }
                }
                if (delay.HasValue)
                {
                    Thread.Sleep(delay.Value);
                }
            }
        }
    }
}
