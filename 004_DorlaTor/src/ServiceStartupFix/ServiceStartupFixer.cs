/*
 * Waits for the background service to come up and keeps asking the user whether to retry if it
 * does not. GetFlagAsync runs one 90-second wait, then loops: it reports a timeout, shows an alert
 * with a retry button, passes null to the notification callback, and waits another 30 seconds if
 * the user chose retry. Each wait polls once per second, checking the IPC connection, reporting
 * the countdown and asking the client app to start the service. The two callbacks given at
 * construction carry all status text and alerts out of this class.
 */
namespace ServiceStartupFix
{
    using DorlaTor;
    using DorlaTor.Core;
    using DorlaTor.Core.Extensions;
    using DorlaTor.Core.Ipc;
    using DorlaTor.Languages;
    using DorlaTor.ViewModel;
    using System;
    using System.Threading.Tasks;

    public class ServiceStartupFixer : ServiceStartupFixes.IAsyncFlagProvider
    {
        private readonly Action<string> statusBarInformer;
        private readonly Action<TopNotification> topNotificationCaller;

        public ServiceStartupFixer(Action<string> statusBarInformer, Action<TopNotification> topNotificationCaller)
        {
            this.statusBarInformer = statusBarInformer;
            this.topNotificationCaller = topNotificationCaller;
        }

        public async Task<Boolean> GetFlagAsync()
        {
            var isFixed = await WaitForServiceAsync(waitSeconds: 90);

            while (!isFixed)
            {
                statusBarInformer(Resources.WinServiceStartupFix_ServiceStartTimeout_Text);

                // Pending until the user presses either button; a false answer ends the loop with
                // the current failed result.
                var retry = await AskUserToRetryAsync();
                topNotificationCaller(null);
                if (!retry) break;

                isFixed = await WaitForServiceAsync(waitSeconds: 30);
            }

            return isFixed;
        }

        private async Task<Boolean> WaitForServiceAsync(Int32 waitSeconds)
        {
            while (true)
            {
                if (WpfApplication.Current.ClientApp.IpcClient.IsConnected) return true;

                ReportRemainingSeconds(waitSeconds);

                WpfApplication.Current.ClientApp.StartServiceIfNeeded(true);

                // The service is judged failed only once the countdown reaches zero and it reports
                // Stopped. Otherwise polling continues past zero with the longer-than-expected
                // text. Example: waitSeconds 30 reports 30 down to 1, checks the status on the
                // pass where it drops to 0, then reports 0 and keeps checking each second.
                if (--waitSeconds <= 0 && GetServiceStatus() == System.ServiceProcess.ServiceControllerStatus.Stopped) return false;

                await Task.Delay(1000);
            }
        }

        private Task<Boolean> AskUserToRetryAsync()
        {
            // The task stays pending until one of the two commands sets it; TrySetResult ignores
            // any later press.
            var userAnswerCts = new TaskCompletionSource<Boolean>();

            var retryBtnCaption = Resources.WinServiceStartupFix_FixButton_Text;

            topNotificationCaller(new TopNotification
            {
                Title = String.Format(Resources.WinServiceStartupFix_FixMessage_TitleFormat, DorlaTorProcess.ExeName),
                MessagePt1 = String.Format(Resources.WinServiceStartupFix_FixMessage_TextFormat, retryBtnCaption),
                Mode = TopNotificationMode.Alert,
                CommandTitle = retryBtnCaption,
                Command = new GalaSoft.MvvmLight.Command.RelayCommand(() =>
                {
                    ProcessExecutionDetails details = default;
                    // Before resolving true, the retry button launches the service executable
                    // itself with a start argument.
                    DorlaTorProcess.ServiceExePath.TryExecute(new[] { "start" }, ref details);
                    userAnswerCts.TrySetResult(true);
                }, true),
                ResetCommand = new GalaSoft.MvvmLight.Command.RelayCommand(() => userAnswerCts.TrySetResult(false), true),
            });

            return userAnswerCts.Task;
        }

        private void ReportRemainingSeconds(Int32 seconds)
        {
            if (seconds <= 0)
            {
                statusBarInformer(Resources.WinServiceStartupFix_StartTakesLongerThanExpected_Text);
            }
            else
            {
                statusBarInformer(String.Format(Resources.WinServiceStartupFix_SecondsRemaining_TextFormat, seconds));
            }
        }

        private System.ServiceProcess.ServiceControllerStatus GetServiceStatus()
        {
            System.ServiceProcess.ServiceController sc = null;

            // Any exception from opening or reading the controller counts as Stopped, so the wait
            // loop can give up instead of polling forever.
            try
            {
                sc = new System.ServiceProcess.ServiceController(DorlaTorProcess.MainServiceName);

                return sc.Status;
            }
            catch (Exception)
            {
                return System.ServiceProcess.ServiceControllerStatus.Stopped; // SCM says service don't exist
            }
            finally
            {
                sc?.Dispose();
            }
        }
    }
}
