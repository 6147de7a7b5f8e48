/*
 * Polls the background service over IPC for automatic updates on a repeating timer.
 * StartUpdateChecking asks how many update attempts have failed and picks the timer period from
 * that count. Each tick asks the service to perform an update if one is required.
 * StopUpdateChecking unhooks and disposes the timer, and the checkInProgress flag keeps ticks from
 * overlapping.
 */
using System;
using System.Diagnostics;
using System.Timers;
using Timer = System.Timers.Timer;

using NLog;

using DorlaTor;
using DorlaTor.Core.Ipc.Service;

namespace AutoUpdate
{
    public static class UpdateCheckScheduler
    {
        static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 0 means idle and 1 means a check is running; it is changed only through Interlocked
        /// because Elapsed can fire on different thread-pool threads.
        /// </summary>
        static int checkInProgress = 0;

        static Timer updateTimer = null;

        public static async void StartUpdateChecking()
        {
            try
            {
                // Any IPC failure here falls into the catch, so no timer is created and no checks
                // run.
                var failures = await WpfApplication.Current.ClientApp.IpcCallInvoker
                    .ExecuteCallAsync<int>(typeof(IAgentUpdatesSvc), nameof(IAgentUpdatesSvc.GetFailedUpdatesCount));

                TimeSpan interval;
                // Example: 0 failures gives 10 minutes, 1 to 3 give one hour, and 4 or more give
                // one day; the period is chosen once and not recomputed.
                if (failures < 1) interval = TimeSpan.FromMinutes(10);
                else if (failures < 4) interval = TimeSpan.FromHours(1);
                else interval = TimeSpan.FromDays(1);

                Log.Info($"Update check interval = {interval} after {failures} failures");

                updateTimer = new Timer();
                updateTimer.Elapsed += OnTimerElapsed;
                // The first check happens only after one full interval, then repeats every
                // interval.
                updateTimer.AutoReset = true;
                updateTimer.Interval = interval.TotalMilliseconds;
                updateTimer.Start();
            }
            catch (Exception ex) { Log.Error(ex, "Failed to start update checking"); }
        }

        public static void StopUpdateChecking()
        {
            // Does nothing if start never created a timer.
            if (updateTimer != null)
            {
                updateTimer.Elapsed -= OnTimerElapsed;
                updateTimer.Dispose();
            }
        }

        static async void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Atomically sets the flag from 0 to 1; a nonzero result means an earlier tick's call
            // has not returned, so this tick is dropped, not queued.
            if (System.Threading.Interlocked.CompareExchange(ref checkInProgress, 1, 0) != 0)
            {
                Log.Trace($"Timer_Elapsed: previous auto update check still running, skipping");
                return;
            }

            // The finally clears the flag even when the call throws, otherwise every later tick
            // would be skipped.
            try
            {
                Log.Trace($"Timer_Elapsed: PerformAutoUpdateIfRequired Call");
                if (await WpfApplication.Current.ClientApp.IpcCallInvoker
                        .ExecuteCallAsync<bool>(typeof(IAgentUpdatesSvc), nameof(IAgentUpdatesSvc.PerformAutoUpdateIfRequired)))
                    Log.Trace("Autoupdate started on service side");
                Log.Trace($"Timer_Elapsed: PerformAutoUpdateIfRequired Return");
            }
            catch (Exception ex) { Log.Error(ex, "Failed to perform auto update check"); }
            finally { System.Threading.Interlocked.Exchange(ref checkInProgress, 0); }
        }
    }
}
