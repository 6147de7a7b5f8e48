using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace App.Login
{
    /// <summary>
    /// A one-holder lock whose waits and releases are logged with the caller's name; with
    /// LogOnlyContention only a wait that finds the lock taken is logged.
    /// </summary>
    public class LoggingSemaphoreLock
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        public bool LogOnlyContention { get; set; } = true;

        public void Wait(string owner)
        {
            if (!semaphore.Wait(0))
            {
                Log.Debug($"{owner}: waiting for the lock");
                semaphore.Wait();
            }
            else if (!LogOnlyContention)
            {
                Log.Debug($"{owner}: took the lock");
            }
        }

        public async Task WaitAsync(string owner)
        {
            if (!await semaphore.WaitAsync(0))
            {
                Log.Debug($"{owner}: waiting for the lock");
                await semaphore.WaitAsync();
            }
            else if (!LogOnlyContention)
            {
                Log.Debug($"{owner}: took the lock");
            }
        }

        public void Release(string owner)
        {
            semaphore.Release();
            if (!LogOnlyContention)
            {
                Log.Debug($"{owner}: released the lock");
            }
        }
    }
}
