using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using DorlaTor.Core.Ipc.Service;
using NLog;

namespace DorlaTor.Core.IdleMonitoring
{
    /// <summary>
    /// Reads the user's idle time (time since the last mouse or keyboard input of this session) and
    /// reports it to the service, which cannot see the user's input from its own session. The
    /// service takes a report older than 30 seconds for no idle time, so reports come every 10.
    /// </summary>
    public class ClientIdleTimeManager : IClientIdleTimeManager
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly TimeSpan ReportInterval = TimeSpan.FromSeconds(10);

        private readonly ILoginSvc loginSvc;
        private readonly object sync = new object();
        private Timer timer;

        public ClientIdleTimeManager(ILoginSvc loginSvc)
        {
            this.loginSvc = loginSvc;
        }

        public void Start()
        {
            lock (sync)
            {
                timer ??= new Timer(_ => ReportIdleTime(), null, TimeSpan.Zero, ReportInterval);
            }
        }

        public void Stop()
        {
            lock (sync)
            {
                timer?.Dispose();
                timer = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void ReportIdleTime()
        {
            try
            {
                loginSvc.UpdateIdleTimeAsync(GetIdleTime())
                    .ContinueWith(t => Logger.Debug(t.Exception, "Failed to report the idle time"), TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception e)
            {
                Logger.Debug(e, "Failed to report the idle time");
            }
        }

        private static TimeSpan GetIdleTime()
        {
            var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            if (!GetLastInputInfo(ref info))
                return TimeSpan.Zero;
            // Both are milliseconds since boot and wrap together after 49.7 days.
            return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.dwTime));
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);
    }
}
