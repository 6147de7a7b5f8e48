using System;
using System.IO;
using System.Threading;
using NLog;
using DorlaTor.Core;

namespace App.Logging
{
    /// <summary>
    /// Deletes the log files of the given pattern from the logs directory when started and then
    /// once a day until stopped. The service's current logs ({process}.log, Errors.log, Starts.log)
    /// are rotated by NLog and do not match the pattern the service host passes (service_*.log),
    /// which names the dated files of earlier versions.
    /// </summary>
    public class LogsCleaner
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly TimeSpan Period = TimeSpan.FromDays(1);

        private readonly string _searchPattern;
        private Timer _timer;

        public LogsCleaner(string searchPattern)
        {
            _searchPattern = searchPattern ?? throw new ArgumentNullException(nameof(searchPattern));
        }

        public void Start()
        {
            _timer ??= new Timer(_ => Clean(), null, TimeSpan.Zero, Period);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private void Clean()
        {
            try
            {
                string directory = DorlaTorProcess.GetLogsDirectory();
                if (!Directory.Exists(directory))
                    return;

                foreach (string file in Directory.GetFiles(directory, _searchPattern))
                {
                    try
                    {
                        File.Delete(file);
                        Logger.Info($"Deleted old log file {Path.GetFileName(file)}");
                    }
                    catch (Exception ex)
                    {
                        // A file still held open is left for the next pass.
                        Logger.Warn(ex, $"Could not delete old log file {Path.GetFileName(file)}");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Old log files cleanup failed");
            }
        }
    }
}
