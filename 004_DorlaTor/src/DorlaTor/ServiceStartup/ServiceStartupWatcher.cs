/*
 * Waits for the background Windows service to become reachable during startup, showing progress
 * and recovery prompts through two callbacks the caller supplies. EnsureServiceRunningAsync first
 * polls the shared VPN API client for up to 90 seconds. If that fails, it asks the user through a
 * top notification to start the service, then polls again for up to 30 seconds. This repeats until
 * the client connects or the user declines.
 */
using GalaSoft.MvvmLight.Command;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Properties;
using DorlaTor.ViewModel;
using System;
using System.ServiceProcess;
using System.Threading.Tasks;
using Resources = DorlaTor.Properties.Resources;

namespace DorlaTor.ServiceStartup
{
    public class ServiceStartupWatcher
    {
        #region Constants and Fields

        /// <summary>
        /// Caller-supplied sink for the countdown and status messages.
        /// </summary>
        private readonly Action<string> setStatusText;

        /// <summary>
        /// Caller-supplied sink for notifications. Passing null clears the current notification.
        /// </summary>
        private readonly Action<TopNotification> showNotification;

        #endregion

        #region Constructors and Destructors

        public ServiceStartupWatcher(Action<string> setStatusText, Action<TopNotification> showNotification)
        {
            this.setStatusText = setStatusText;
            this.showNotification = showNotification;
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Returns true once the shared client is connected. It returns false only when a wait has
        /// given up and the user then dismisses the start prompt. After each prompt, the
        /// notification is cleared before waiting again or giving up.
        /// </summary>
        public async Task<bool> EnsureServiceRunningAsync()
        {
            bool isConnected = await WaitForServiceAsync(90);
            while (!isConnected)
            {
                this.setStatusText(Resources.WinServiceStartupFix_ServiceStartTimeout_Text);
                bool startRequested = await PromptToStartServiceAsync();
                this.showNotification(null);
                if (!startRequested)
                {
                    break;
                }

                isConnected = await WaitForServiceAsync(30);
            }

            return isConnected;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Polls once a second, re-initialising the shared VPN API client on each pass. The
        /// countdown is only a soft limit. It gives up only when the countdown has reached zero and
        /// the service also reports Stopped. While the service is in any other state, the loop goes
        /// on past zero and shows the "taking longer" text. For example, with 30 seconds the first
        /// pass shows 29.
        /// </summary>
        private async Task<bool> WaitForServiceAsync(int waitSeconds)
        {
            this.setStatusText(string.Format(Resources.WinServiceStartupFix_SecondsRemaining_TextFormat, waitSeconds));
            while (!WpfApplication.Instance.ViewModelLocator.SharedVpnApiClient.IsConnected)
            {
                WpfApplication.Instance.ViewModelLocator.InitSharedVpnApiClient(true);
                this.ReportRemainingSeconds(--waitSeconds);
                if (waitSeconds <= 0 && GetServiceStatus() == ServiceControllerStatus.Stopped)
                {
                    return false;
                }

                await Task.Delay(1000);
            }

            return true;
        }

        /// <summary>
        /// Turns the user's choice on the notification into a task. It becomes true after the fix
        /// button launches the service executable with the "start" argument, and false if the
        /// notification is reset. TrySetResult means repeated clicks do not throw once the task has
        /// a result.
        /// </summary>
        private Task<bool> PromptToStartServiceAsync()
        {
            TaskCompletionSource<bool> userAnswerCts = new TaskCompletionSource<bool>();
            string startServiceCommandTitle = Resources.WinServiceStartupFix_FixButton_Text;
            this.showNotification(
                new TopNotification
                    {
                        Title = string.Format(Resources.WinServiceStartupFix_FixMessage_TitleFormat, DorlaTorProcess.ExeName), 
                        MessagePt1 = string.Format(Resources.WinServiceStartupFix_FixMessage_TextFormat, startServiceCommandTitle), 
                        Mode = TopNotificationMode.Alert, 
                        CommandTitle = startServiceCommandTitle, 
                        Command = new RelayCommand(
                            () =>
                                {
                                    string fileName = DorlaTorProcess.ServiceExePath;
                                    object[] array = new object[] { "start" };
                                    ProcessExecutionDetails details = default;
                                    DorlaTor.Core.Extensions.ProcessExtensions.TryExecute(fileName, array, ref details, null, true, false, null, true);
                                    userAnswerCts.TrySetResult(true);
                                }, 
                            true), 
                        ResetCommand = new RelayCommand(() => userAnswerCts.TrySetResult(false), true)
                    });
            return userAnswerCts.Task;
        }

        /// <summary>
        /// Zero or below switches from the seconds countdown to a message saying that startup is
        /// taking longer than expected.
        /// </summary>
        private void ReportRemainingSeconds(int secondsLeft)
        {
            if (secondsLeft <= 0)
            {
                this.setStatusText(Resources.WinServiceStartupFix_StartTakesLongerThanExpected_Text);
                return;
            }

            this.setStatusText(string.Format(Resources.WinServiceStartupFix_SecondsRemaining_TextFormat, secondsLeft));
        }

        /// <summary>
        /// Looks up the service named after the executable with ".Service" appended. Any exception,
        /// for example when no such service is installed, is treated as Stopped, and the controller
        /// is always disposed.
        /// </summary>
        private ServiceControllerStatus GetServiceStatus()
        {
            ServiceController serviceController = null;

            try
            {
                serviceController = new ServiceController(DorlaTorProcess.ExeName + ".Service");
                return serviceController.Status;
            }
            catch (Exception)
            {
                return ServiceControllerStatus.Stopped;
            }
            finally
            {
                serviceController?.Dispose();
            }
        }

        #endregion
    }
}
