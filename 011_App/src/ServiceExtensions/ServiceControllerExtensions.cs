using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceExtensions
{
    internal static class ServiceControllerExtensions
    {
        public static bool WaitForStatus(this ServiceController controller, ServiceControllerStatus desiredStatus, TimeSpan timeout,
            bool stopWhenMissing = true, CancellationToken cancellationToken = default)
        {
            // The timeout uses wall-clock time, so a clock change shortens or lengthens it.
            var start = DateTime.Now;
            while (DateTime.Now.Subtract(start) < timeout)
            {
                try
                {
                    controller.Refresh();
                    if (controller.Status == desiredStatus)
                    {
                        return true;
                    }
                    // Cancelling the token throws OperationCanceledException out of this method
                    // instead of returning false.
                    Task.Delay(500, cancellationToken).GetAwaiter().GetResult();
                }
                catch (InvalidOperationException ex) when (ex.InnerException is Win32Exception)
                {
                    if (!stopWhenMissing)
                    {
                        Task.Delay(500, cancellationToken).GetAwaiter().GetResult();
                        continue;
                    }
                    return desiredStatus == ServiceControllerStatus.Stopped;
                }
            }
            return false;
        }
    }
}
