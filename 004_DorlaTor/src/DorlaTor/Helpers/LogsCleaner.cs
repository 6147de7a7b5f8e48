using System;
using System.IO;
using System.Linq;
using System.Threading;
using DorlaTor.Core;
using NLog;

namespace DorlaTor.Helpers
{
    /// <summary>
    /// Deletes the client's surplus log files: of the files in the logs directory matching each
    /// pattern ("app_*.log|service_*.log"), the newest MaxFilesPerPattern stay. Runs at Start and then
    /// once a day until Stop.
    /// </summary>
    public class LogsCleaner
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>As many files as the log rotation keeps (log-settings.json, max_files).</summary>
        private const int MaxFilesPerPattern = 5;

        private static readonly TimeSpan Period = TimeSpan.FromDays(1);

        private readonly string[] patterns;
        private Timer timer;

        public LogsCleaner(string patterns)
        {
            this.patterns = patterns.Split('|', StringSplitOptions.RemoveEmptyEntries);
        }

        public void Start()
        {
            timer ??= new Timer(_ => Clean(), null, TimeSpan.Zero, Period);
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }

        private void Clean()
        {
            try
            {
                string directory = DorlaTorProcess.GetLogsDirectory();
                if (!Directory.Exists(directory))
                {
                    return;
                }
                foreach (string pattern in patterns)
                {
                    var surplus = new DirectoryInfo(directory).GetFiles(pattern)
                        .OrderByDescending(f => f.LastWriteTimeUtc)
                        .Skip(MaxFilesPerPattern);
                    foreach (FileInfo file in surplus)
                    {
                        try
                        {
                            file.Delete();
                        }
                        catch (IOException ex)
                        {
                            Logger.Debug(ex, $"Log file {file.Name} not deleted");
                        }
                        catch (UnauthorizedAccessException ex)
                        {
                            Logger.Debug(ex, $"Log file {file.Name} not deleted");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to clean the log files");
            }
        }
    }
}
