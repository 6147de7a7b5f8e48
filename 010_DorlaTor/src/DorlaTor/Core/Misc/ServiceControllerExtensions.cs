using System;
using System.Threading;
using System.Threading.Tasks;
using System.ServiceProcess;
using System.ComponentModel;

namespace DorlaTor.Core.Misc
{
    public static class ServiceControllerExtensions
    {
        /// <summary>
        /// Polls every 500 ms until the status matches or the timeout passes, and returns false on
        /// timeout. Cancelling the token throws out of the delay rather than returning.
        /// </summary>
        public static bool WaitForStatus(this ServiceController service, ServiceControllerStatus desiredStatus, TimeSpan timeout, bool returnOnServiceError = true, CancellationToken cancellationToken = default(CancellationToken))
        {
            DateTime now = DateTime.Now;
            while (DateTime.Now.Subtract(now) < timeout)
            {
                try
                {
                    service.Refresh();
                    if (service.Status == desiredStatus)
                    {
                        return true;
                    }
                    Task.Delay(500, cancellationToken).GetAwaiter().GetResult();
                }
                catch (InvalidOperationException ex) when (ex.InnerException is Win32Exception)
                {
                    if (!returnOnServiceError)
                    {
                        Task.Delay(500, cancellationToken).GetAwaiter().GetResult();
                        continue;
                    }
                    // The service can no longer be queried, for example because it was removed, so
                    // this counts as success only when the wanted state is Stopped.
                    return desiredStatus == ServiceControllerStatus.Stopped;
                }
            }
            return false;
        }
    }
}
